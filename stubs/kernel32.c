/*
 * Stand-in for the two kernel32.dll functions that SoldeLix calls, for running it under Mono on
 * Linux. src/SoldeLix.csproj builds it into libkernel32.so, and SoldeLix.exe.config maps
 * kernel32.dll to it.
 */
#include <unistd.h>

/* On Linux the process already writes to the terminal it was started from. */
int AttachConsole(int pid)
{
    (void)pid;
    return 0;
}

/* 2 (UEFI) where the kernel shows EFI firmware, else 1 (legacy BIOS). */
int GetFirmwareType(unsigned int *type)
{
    *type = access("/sys/firmware/efi", F_OK) == 0 ? 2 : 1;
    return 1;
}
