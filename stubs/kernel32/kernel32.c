/*
 * Stand-in for the three Windows console calls of kernel32 that Program declares, for Mono on
 * Linux, which finds this library as libkernel32.so beside HostService.exe ("kernel32.dll"
 * through the dllmap of HostService.exe.config).
 *
 * AllocConsole fails when standard input is a terminal, as on Windows for a process that already
 * has a console, and succeeds otherwise, as in a service. SetConsoleCtrlHandler turns SIGINT into
 * CTRL_C_EVENT and SIGHUP into CTRL_CLOSE_EVENT. The handler is called from a thread of its own,
 * never inside the signal handler; the process ends after a close, or when the handler does not
 * handle Ctrl+C, as on Windows.
 */
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdlib.h>
#include <unistd.h>

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

typedef int (*handler_routine)(int event);

static handler_routine handler;
static int events[2] = { -1, -1 };
static volatile sig_atomic_t closing;

int AllocConsole(void)
{
    return !isatty(STDIN_FILENO);
}

int FreeConsole(void)
{
    return 1;
}

static void on_signal(int signo)
{
    char event = signo == SIGHUP ? CTRL_CLOSE_EVENT : CTRL_C_EVENT;
    closing |= event == CTRL_CLOSE_EVENT;
    (void)write(events[1], &event, 1);
}

static void set_handler(int signo)
{
    struct sigaction action = { 0 };
    action.sa_handler = on_signal;
    sigemptyset(&action.sa_mask);
    sigaction(signo, &action, NULL);
}

/* As on Windows, each event gets a new thread for the handler, which ends when the handler returns. */
static void *handle(void *event_ptr)
{
    int event = (int)(long)event_ptr;
    int handled = handler != NULL && handler(event);
    if (event == CTRL_CLOSE_EVENT || !handled)
        _exit(128 + (event == CTRL_CLOSE_EVENT ? SIGHUP : SIGINT));
    return NULL;
}

static void *dispatch(void *unused)
{
    struct pollfd pending = { events[0], POLLIN, 0 };
    struct sigaction current;
    pthread_t thread;
    char event;
    for (;;) {
        /* Mono's console driver puts in its own SIGINT handler the first time Console.Read runs
           on a terminal; that one would end the process, so ours goes back in. */
        sigaction(SIGINT, NULL, &current);
        if (current.sa_handler != on_signal)
            set_handler(SIGINT);
        if (poll(&pending, 1, 100) > 0 && read(events[0], &event, 1) == 1
            && pthread_create(&thread, NULL, handle, (void *)(long)event) == 0)
            pthread_detach(thread);
    }
    return unused;
}

/* A closed terminal also fails the program's pending read, which may end it first: as Windows
   gives a close handler 5 seconds, exit waits for it, and the handler's thread ends the process. */
static void wait_for_close(void)
{
    for (int i = 0; closing && i < 50; i++)
        usleep(100000);
}

int SetConsoleCtrlHandler(handler_routine routine, int add)
{
    pthread_t thread;
    handler = add ? routine : NULL;
    if (events[0] >= 0)
        return 1;
    if (pipe(events) != 0)
        return 0;
    set_handler(SIGINT);
    set_handler(SIGHUP);
    atexit(wait_for_close);
    return pthread_create(&thread, NULL, dispatch, NULL) == 0;
}
