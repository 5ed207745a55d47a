/* Stand-in for kernel32's job objects, preloaded into Mono by stubs/hosts. This host has none,
   so each call fails as on a Windows that can't make one, and the installer falls back to
   killing the build's main process. */
#include <stddef.h>

void *CreateJobObject(void *attributes, const void *name) { return NULL; }
int AssignProcessToJobObject(void *job, void *process) { return 0; }
int TerminateJobObject(void *job, unsigned int exitCode) { return 0; }
int CloseHandle(void *handle) { return 0; }
