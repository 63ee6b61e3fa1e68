# Settings for running Gambit here, sourced from the checkout's root: the stand-ins of stubs/ answer
# for user32.dll and kernel32.dll (user32.dll is the library that winapi.c builds) and for WebView2.
export LD_PRELOAD=$PWD/stubs/bin/user32.dll LD_LIBRARY_PATH=$PWD/stubs/bin MONO_IOMAP=all GAMBIT_WEBVIEW=$PWD/stubs/WebView2
