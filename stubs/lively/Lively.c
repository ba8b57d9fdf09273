/*
 * Stand-in for the Lively Wallpaper host program (Lively.exe), written from how
 * ShallowSeaControl calls it.  This native launcher is what the control panel
 * starts and sees as a process named "Lively"; the file work is done by
 * LivelyStandIn.exe (Mono) beside it.  It does not render wallpapers.
 *   --showApp false      initialise Lively's files, then keep running until shut down
 *   app --shutdown true  end every running stand-in
 *   anything else        handed to LivelyStandIn.exe; its exit code is returned
 */
#include <dirent.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

static volatile sig_atomic_t stopping;
static void on_stop(int signal_number) { (void)signal_number; stopping = 1; }

static int is_lively(pid_t pid)
{
    char path[64], name[64] = "";
    snprintf(path, sizeof path, "/proc/%d/comm", (int)pid);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    if (!fgets(name, sizeof name, file)) name[0] = 0;
    fclose(file);
    name[strcspn(name, "\n")] = 0;
    return strcmp(name, "Lively.exe") == 0 || strcmp(name, "Lively") == 0;
}

/* Signals every other running stand-in; returns how many are still alive. */
static int signal_others(int signal_number)
{
    int alive = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (!proc) return 0;
    while ((entry = readdir(proc)) != NULL) {
        pid_t pid = (pid_t)atoi(entry->d_name);
        if (pid <= 0 || pid == getpid() || pid == getppid() || !is_lively(pid)) continue;
        if (signal_number == 0 || kill(pid, signal_number) == 0) alive++;
    }
    closedir(proc);
    return alive;
}

/* This program's folder and file name, from /proc/self/exe. */
static char folder[PATH_MAX];
static const char *own_name = "";

static void locate_self(void)
{
    ssize_t length = readlink("/proc/self/exe", folder, sizeof folder - 1);
    folder[length > 0 ? length : 0] = 0;
    char *slash = strrchr(folder, '/');
    if (slash) { *slash = 0; own_name = slash + 1; }
}

static int run_stand_in(int argc, char **argv)
{
    char program[PATH_MAX + 32];
    snprintf(program, sizeof program, "%s/LivelyStandIn.exe", folder);
    char **args = calloc((size_t)argc + 2, sizeof *args);
    args[0] = "mono";
    args[1] = program;
    for (int i = 1; i < argc; i++) args[i + 1] = argv[i];
    pid_t child = fork();
    if (child == 0) { execvp("mono", args); perror("mono"); _exit(127); }
    int status = 0;
    if (child < 0 || waitpid(child, &status, 0) < 0) { perror("Lively.exe"); return 1; }
    return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}

/* Process lists name a process after its executable (Mono) or its comm: the
 * host initialises its files as LivelyHost (a copy of this program) and only
 * then becomes Lively.exe again; a command, or a host that has exited and is
 * not yet reaped, is renamed so that it is never taken for a running Lively. */
static void exec_sibling(const char *name, char **argv)
{
    char path[PATH_MAX + 32];
    snprintf(path, sizeof path, "%s/%s", folder, name);
    execv(path, argv);
    perror(path);
}

int main(int argc, char **argv)
{
    locate_self();
    if (argc == 3 && strcmp(argv[1], "--showApp") == 0) {
        if (getenv("LIVELY_STAND_IN_READY") == NULL) {
            if (signal_others(0) > 0) return 0;        /* one instance, like the real host */
            if (strcmp(own_name, "LivelyHost") != 0) { exec_sibling("LivelyHost", argv); return 1; }
            int result = run_stand_in(argc, argv);
            if (result != 0) return result;
            setenv("LIVELY_STAND_IN_READY", "1", 1);
            exec_sibling("Lively.exe", argv);
            return 1;
        }
        unsetenv("LIVELY_STAND_IN_READY");
        /* Runs on in the background: hold none of the starter's pipes open. */
        freopen("/dev/null", "r", stdin);
        freopen("/dev/null", "w", stdout);
        freopen("/dev/null", "w", stderr);
        signal(SIGTERM, on_stop);
        signal(SIGINT, on_stop);
        while (!stopping) pause();
        prctl(PR_SET_NAME, "Lively-exited");
        return 0;
    }
    prctl(PR_SET_NAME, "Lively-command");
    if (argc == 4 && strcmp(argv[1], "app") == 0 && strcmp(argv[2], "--shutdown") == 0) {
        if (strcmp(argv[3], "true") != 0) return 0;
        signal_others(SIGTERM);
        for (int i = 0; i < 100 && signal_others(0) > 0; i++) usleep(50000);
        return 0;
    }
    return run_stand_in(argc, argv);
}
