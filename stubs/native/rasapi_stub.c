/*
 * Stand-in for the vendor's Libs\RasApi.dll (Connect, Disconnect) and for the four kernel32
 * console calls OpenVpnConnector makes, so dial-up connects and the Ctrl+C stop of OpenVPN run
 * under Mono. Mapped by the dllmap configs the test build writes beside the assemblies.
 * ActiveEntry is what the DotRas stand-in reads for RasConnection.GetActiveConnections.
 */
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>

#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_AUTHENTICATION_FAILURE 691
#define ERROR_L2TP_SECURITY_LAYER 789
#define ERROR_NO_SUCH_HOST 868

static char active_entry[256];

/* Finds the entry's section and reads its VpnStrategy and PreSharedKey lines */
static int read_entry(const char *path, const char *site, char *strategy, char *psk, size_t size)
{
    char line[512], header[300];
    FILE *file = fopen(path, "r");
    int found = 0;

    strategy[0] = psk[0] = '\0';
    if (file == NULL)
        return 0;
    snprintf(header, sizeof header, "[%s]", site);
    while (fgets(line, sizeof line, file) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '[')
        {
            if (found)
                break;
            found = strcmp(line, header) == 0;
        }
        else if (found && strncmp(line, "VpnStrategy=", 12) == 0)
            snprintf(strategy, size, "%s", line + 12);
        else if (found && strncmp(line, "PreSharedKey=", 13) == 0)
            snprintf(psk, size, "%s", line + 13);
    }
    fclose(file);
    return found;
}

unsigned int Connect(const char *id, const char *password, const char *gateway, const char *site, const char *path)
{
    char strategy[64], psk[256];

    if (site == NULL || path == NULL || !read_entry(path, site, strategy, psk, sizeof psk))
        return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
    if (gateway == NULL || gateway[0] == '\0')
        return ERROR_NO_SUCH_HOST;
    /* VpnStrategy 3 is L2TP/IPsec, which needs the pre-shared key */
    if (strcmp(strategy, "3") == 0 && psk[0] == '\0')
        return ERROR_L2TP_SECURITY_LAYER;
    if (id == NULL || id[0] == '\0' || password == NULL || password[0] == '\0')
        return ERROR_AUTHENTICATION_FAILURE;

    snprintf(active_entry, sizeof active_entry, "%s", site);
    return 0;
}

void Disconnect(void)
{
    active_entry[0] = '\0';
}

int ActiveEntry(char *entry, int size)
{
    snprintf(entry, size, "%s", active_entry);
    return (int)strlen(active_entry);
}

int AttachConsole(unsigned int process_id) { (void)process_id; return 1; }

int FreeConsole(void) { return 1; }

int SetConsoleCtrlHandler(void *handler, int add) { (void)handler; (void)add; return 1; }

/* CTRL_C_EVENT to a process becomes SIGINT */
int GenerateConsoleCtrlEvent(unsigned int ctrl_event, unsigned int process_id)
{
    return ctrl_event == 0 && kill((pid_t)process_id, SIGINT) == 0;
}
