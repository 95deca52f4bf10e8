/* Stand-in for the installed utility PowerWiz.exe: a native program that runs until it is stopped.
   Native, so that Mono names its process "PowerWiz", as the launcher looks for. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
