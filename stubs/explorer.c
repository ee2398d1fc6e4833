/* Stand-in for the Windows shell (explorer.exe), which Shell Monitor looks for by name, kills and
   restarts: a native process that runs until it is killed. It closes its standard streams so that
   it never holds a reader's pipe open. Built as stubs/explorer.exe with the machine's cc. */
#include <unistd.h>

int main(void)
{
    close(0);
    close(1);
    close(2);
    for (;;)
        pause();
}
