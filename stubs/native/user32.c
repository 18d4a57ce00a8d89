/* Stand-in for the few user32.dll entry points Galsalia.exe calls, for Mono on Linux, where no
   user32 exists. It answers as a Windows without the facility would: SystemParametersInfo reports
   failure (the caller then keeps its defaults) and DestroyIcon has nothing to free. Mapped by the
   <dllmap> in Galsalia.exe.config. */
int SystemParametersInfo(unsigned action, unsigned param, void *value, unsigned flags) { return 0; }
int DestroyIcon(void *icon) { return 1; }
