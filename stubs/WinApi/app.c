/* Stand-in for an Office application process (WINWORD, EXCEL, OUTLOOK, POWERPNT): it runs until its
   standard input ends, which the Office stand-in closes on Quit, and which also ends with its parent. */
#include <unistd.h>

int main(void)
{
    char buffer[256];
    while (read(0, buffer, sizeof buffer) > 0)
    {
    }
    return 0;
}
