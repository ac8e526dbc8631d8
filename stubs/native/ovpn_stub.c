/*
 * Stand-in for OpenVPN (Libs\OpenVpn\ovpn.exe), built natively so that it runs, is found by
 * process name and stops on Ctrl+C (SIGINT) as the real one does. It takes the arguments
 * OpenVpnManagement gives (--config, --remote, --auth-user-pass, --management host port pwfile),
 * serves the management interface on loopback (password, pid, state, quit), and works out
 * its state from the config and the credentials: CONNECTED after a short handshake, or an
 * auth failure when the credentials are missing or not the user the config names (setenv UV_ID).
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define HANDSHAKE_MS 1500
#define IDLE_EXIT_MS 30000

static char management_password[128], user[128], password[128], expected_user[512];
static const char *remote_host = "";
static long started_ms;
static int auth_ok;

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

static void trim(char *text)
{
    size_t length = strlen(text);
    while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == '\r' || text[length - 1] == ' '))
        text[--length] = '\0';
}

/* line `index` (0-based) of a file, or "" */
static void read_line(const char *path, int index, char *out, size_t size)
{
    FILE *file = path ? fopen(path, "r") : NULL;
    out[0] = '\0';
    if (file == NULL)
        return;
    for (int i = 0; i <= index && fgets(out, (int)size, file) != NULL; i++)
        if (i == index)
            break;
    fclose(file);
    trim(out);
}

/* the user the config names with "setenv UV_ID <user>", and whether it has a remote */
static int read_config(const char *path)
{
    char line[512];
    int has_remote = remote_host[0] != '\0';
    FILE *file = path ? fopen(path, "r") : NULL;
    if (file == NULL)
        return 0;
    while (fgets(line, sizeof line, file) != NULL)
    {
        trim(line);
        if (strncmp(line, "remote ", 7) == 0)
            has_remote = 1;
        else if (strncmp(line, "setenv UV_ID ", 13) == 0)
            snprintf(expected_user, sizeof expected_user, "%s", line + 13);
    }
    fclose(file);
    return has_remote;
}

static void state_line(char *out, size_t size)
{
    long elapsed = now_ms() - started_ms;
    long now = (long)time(NULL);
    if (elapsed < HANDSHAKE_MS / 3)
        snprintf(out, size, "%ld,WAIT,,,,,,", now);
    else if (elapsed < HANDSHAKE_MS)
        snprintf(out, size, "%ld,AUTH,,,,,,", now);
    else if (!auth_ok)
        snprintf(out, size, "%ld,EXITING,auth-failure,,,,,", now);
    else
        snprintf(out, size, "%ld,CONNECTED,SUCCESS,10.8.0.6,%s,1194,,", now, remote_host);
}

static void serve_client(int fd)
{
    char line[256], state[256];
    FILE *in = fdopen(fd, "r");
    FILE *out = fdopen(dup(fd), "w");

    fputs("ENTER PASSWORD:", out);
    fflush(out);
    if (fgets(line, sizeof line, in) != NULL)
    {
        trim(line);
        if (strcmp(line, management_password) != 0)
            fputs("ERROR: bad password\r\n", out);
        else
        {
            fputs("SUCCESS: password is correct\r\n>INFO:OpenVPN Management Interface Version 5 -- type 'help' for more info\r\n", out);
            fflush(out);
            while (fgets(line, sizeof line, in) != NULL)
            {
                trim(line);
                if (strcmp(line, "pid") == 0)
                    fprintf(out, "SUCCESS: pid=%d\r\n", (int)getpid());
                else if (strcmp(line, "state") == 0)
                {
                    state_line(state, sizeof state);
                    fprintf(out, "%s\r\nEND\r\n", state);
                }
                else if (strcmp(line, "quit") == 0)
                    break;
                else
                    fputs("ERROR: unknown command, enter 'help' for more options\r\n", out);
                fflush(out);
            }
        }
    }
    fclose(out);
    fclose(in);
}

static void on_signal(int signal_number)
{
    (void)signal_number;
    _exit(0);
}

int main(int argc, char **argv)
{
    const char *config_path = NULL, *auth_path = NULL, *pass_path = NULL, *host = "127.0.0.1";
    int port = 0;

    for (int i = 1; i < argc; i++)
    {
        if (strcmp(argv[i], "--config") == 0 && i + 1 < argc)
            config_path = argv[++i];
        else if (strcmp(argv[i], "--remote") == 0 && i + 1 < argc)
        {
            remote_host = argv[++i];
            if (i + 1 < argc && argv[i + 1][0] != '-')
                i++;
        }
        else if (strcmp(argv[i], "--auth-user-pass") == 0 && i + 1 < argc)
            auth_path = argv[++i];
        else if (strcmp(argv[i], "--management") == 0 && i + 2 < argc)
        {
            host = argv[++i];
            port = atoi(argv[++i]);
            if (i + 1 < argc && argv[i + 1][0] != '-')
                pass_path = argv[++i];
        }
    }

    if (port <= 0)
    {
        fprintf(stderr, "ovpn stand-in: --management host port is required\n");
        return 1;
    }

    signal(SIGINT, on_signal);
    signal(SIGTERM, on_signal);
    signal(SIGPIPE, SIG_IGN);

    /* OpenVPN reads its files at start; the client deletes them once connected */
    read_line(pass_path, 0, management_password, sizeof management_password);
    read_line(auth_path, 0, user, sizeof user);
    read_line(auth_path, 1, password, sizeof password);
    auth_ok = read_config(config_path) && user[0] && password[0] &&
              (expected_user[0] == '\0' || strcmp(expected_user, user) == 0);
    started_ms = now_ms();

    int listener = socket(AF_INET, SOCK_STREAM, 0);
    int reuse = 1;
    struct sockaddr_in address = {0};
    setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &reuse, sizeof reuse);
    address.sin_family = AF_INET;
    address.sin_port = htons((unsigned short)port);
    inet_pton(AF_INET, host, &address.sin_addr);
    if (bind(listener, (struct sockaddr *)&address, sizeof address) != 0 || listen(listener, 4) != 0)
    {
        perror("ovpn stand-in: management");
        return 1;
    }

    long last_client_ms = now_ms();
    for (;;)
    {
        fd_set ready;
        struct timeval timeout = {1, 0};
        FD_ZERO(&ready);
        FD_SET(listener, &ready);
        if (select(listener + 1, &ready, NULL, NULL, &timeout) > 0)
        {
            int client = accept(listener, NULL, NULL);
            if (client >= 0)
            {
                serve_client(client);
                last_client_ms = now_ms();
            }
        }

        /* an auth failure ends the process, as OpenVPN does; so does a client that went away */
        if (!auth_ok && now_ms() - started_ms > HANDSHAKE_MS + 2000)
            return 1;
        if (now_ms() - last_client_ms > IDLE_EXIT_MS)
            return 0;
    }
}
