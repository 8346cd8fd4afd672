/* Stand-in for the three Windows kernel32 calls that Program makes, for running under Mono on
   Linux: the DLL search path and the console are Windows notions, so each call just succeeds. */
int SetDllDirectoryW(const void *path) { (void)path; return 1; }
int AttachConsole(int processId) { (void)processId; return 1; }
int AllocConsole(void) { return 1; }
