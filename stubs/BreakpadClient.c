/* Stand-in for BreakpadClient.dll (a Google Breakpad wrapper): on a crash signal it writes a text
   dump, <pid>.dmp, into the folder, calls back with its path, then lets the signal end the process. */
#include <fcntl.h>
#include <iconv.h>
#include <signal.h>
#include <stdio.h>
#include <uchar.h>
#include <unistd.h>

typedef void (*callback_t)(const char16_t *exception_info);

static const int signals[] = { SIGSEGV, SIGBUS, SIGILL, SIGFPE, SIGABRT };
static struct sigaction replaced[5];
static callback_t callback;
static char path[4096];
static char16_t wide_path[4096];
static size_t length, wide_length;

static void on_crash(int sig, siginfo_t *info, void *context)
{
    char name[32];
    int pid = getpid(), n = snprintf(name, sizeof name, "/%d.dmp", pid);
    for (int i = 0; i <= n; i++)
        path[length + i] = wide_path[wide_length + i] = name[i];
    int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    dprintf(fd, "signal %d\naddress %p\npid %d\n", sig, info->si_addr, pid);
    close(fd);
    callback(wide_path);
    signal(sig, SIG_DFL);
    raise(sig);
}

void Initialise(const char16_t *dumps, callback_t cb)
{
    for (wide_length = 0; dumps[wide_length]; wide_length++)
        wide_path[wide_length] = dumps[wide_length];
    char *in = (char *)dumps, *out = path;
    size_t in_left = wide_length * 2, out_left = sizeof path - 32;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &in, &in_left, &out, &out_left);
    iconv_close(utf8);
    length = out - path;
    callback = cb;
    struct sigaction action = { .sa_sigaction = on_crash, .sa_flags = SA_SIGINFO };
    for (int i = 0; i < 5; i++)
        sigaction(signals[i], &action, &replaced[i]);
}

void Fail(void)
{
    *(volatile int *)0 = 0;
}

/* runs when FreeLibrary unloads this library */
__attribute__((destructor)) static void restore(void)
{
    for (int i = 0; callback && i < 5; i++)
        sigaction(signals[i], &replaced[i], 0);
}
