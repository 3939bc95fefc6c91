/* Stand-in for the Windows shell (shell32.dll) under Mono: Mono loads libshell32.so from beside the
 * assembly for [DllImport("shell32.dll")]. Only the call the layer makes is here. There is no
 * taskbar to group windows under an application id, so it accepts the id and reports S_OK. */
int SetCurrentProcessExplicitAppUserModelID(const void *appId) { (void)appId; return 0; }
