/* Stand-in for the flight simulator's own process: something running under the simulator's
 * process name, which the program looks for before it starts a flight. It waits until it is
 * stopped, or until the process that started it ends. */
#include <signal.h>
#include <sys/prctl.h>
#include <unistd.h>

int main(void)
{
    prctl(PR_SET_PDEATHSIG, SIGTERM);
    if (getppid() == 1) return 0; /* whoever started it is already gone */
    for (;;) pause();
}
