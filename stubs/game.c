/* Stand-in for the game that MemReader attaches to: an X window titled by the first argument,
   with _NET_WM_PID set, and a player on the heap reached through the global pointer player.
   It prints its module base and the offsets to follow, then a line each time hp or gold
   changes, and runs until it is killed. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/prctl.h>
#include <unistd.h>

struct Player
{
    char name[16];
    uint32_t hp;
    uint64_t gold;
};

extern char __executable_start;
volatile struct Player *player;

int main(int argc, char **argv)
{
    Display *display = XOpenDisplay(NULL);
    unsigned long pid = getpid();
    if (argc < 2 || display == NULL)
    {
        fprintf(stderr, "usage: game TITLE, with DISPLAY set\n");
        return 1;
    }
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 320, 200, 0, 0, 0);
    XStoreName(display, window, argv[1]);
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
        PropModeReplace, (unsigned char *)&pid, 1);
    XMapWindow(display, window);
    XSync(display, False);
    /* Lets a process that is not our parent read and write our memory where Yama restricts it. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY);

    player = calloc(1, sizeof *player);
    player->hp = 100;
    player->gold = 5000000000;
    uint32_t hp = player->hp;
    uint64_t gold = player->gold;
    printf("base 0x%lx pointer 0x%lx hp 0x%zx gold 0x%zx\n", (unsigned long)&__executable_start,
        (unsigned long)((char *)&player - &__executable_start), offsetof(struct Player, hp),
        offsetof(struct Player, gold));
    fflush(stdout);
    for (;;)
    {
        usleep(10000);
        if (player->hp != hp)
            printf("hp %u\n", hp = player->hp);
        if (player->gold != gold)
            printf("gold %llu\n", (unsigned long long)(gold = player->gold));
        fflush(stdout);
    }
}
