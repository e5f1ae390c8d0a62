/*
 * Stand-in for the game, Game/garvilio.exe of an install: not the real game.
 * Appends one line "<working folder> | <arguments>" to lan-chay.txt beside itself, then stays
 * running GAME_GIU_GIAY seconds when that variable is set (so the updater sees an open game).
 * Build: cc -o garvilio.exe game.c
 */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char exe[PATH_MAX], cwd[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 32);
    if (n < 0 || !getcwd(cwd, sizeof cwd)) return 1;
    exe[n] = 0;
    strcpy(strrchr(exe, '/') + 1, "lan-chay.txt");
    FILE *f = fopen(exe, "a");
    if (!f) return 1;
    fprintf(f, "%s |", cwd);
    for (int i = 1; i < argc; i++) fprintf(f, " %s", argv[i]);
    fputc('\n', f);
    fclose(f);
    const char *giu = getenv("GAME_GIU_GIAY");
    if (giu) sleep((unsigned)atoi(giu));
    return 0;
}
