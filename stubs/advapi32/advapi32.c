/*
 * Stand-in for the Windows service control manager (advapi32.dll) and for kernel32.dll's
 * GetLastError, so that Valrovio.Framework.Service.ServiceConfiguration runs under Mono on Linux.
 * It is not the Windows service manager: it starts no service. It keeps the configuration of the
 * services in a plain text file, one line a service, fields separated by tabs:
 *   name, display name, type, start type, error control, binary path, start name
 * The file is the one named by the environment variable SCM_STANDIN_FILE, or services.txt in the
 * current folder. The same code is built as libadvapi32.so and libkernel32.so; the last error
 * is kept in the process environment so that both copies see it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073
#define ERROR_INVALID_HANDLE 6
#define SCM_HANDLE 1
#define FIRST_SERVICE_HANDLE 100
#define MAX_SERVICES 256
#define MAX_HANDLES 1024
#define FIELDS 7
#define LINE_SIZE 4096

typedef struct
{
    char fields[FIELDS][LINE_SIZE / FIELDS];
} service_t;

static char *s_handles[MAX_HANDLES];
static int s_handle_count = 0;

static void set_last_error(int code)
{
    char text[16];
    snprintf(text, sizeof(text), "%d", code);
    setenv("SCM_STANDIN_LAST_ERROR", text, 1);
}

int GetLastError(void)
{
    const char *text = getenv("SCM_STANDIN_LAST_ERROR");
    return text ? atoi(text) : 0;
}

static const char *store_path(void)
{
    const char *path = getenv("SCM_STANDIN_FILE");
    return (path && *path) ? path : "services.txt";
}

static int load_services(service_t *services)
{
    FILE *file = fopen(store_path(), "r");
    char line[LINE_SIZE];
    int count = 0;

    if (!file)
        return 0;
    while (count < MAX_SERVICES && fgets(line, sizeof(line), file))
    {
        char *start = line;
        int field;

        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        memset(&services[count], 0, sizeof(service_t));
        for (field = 0; field < FIELDS && start; field++)
        {
            char *tab = strchr(start, '\t');
            if (tab)
                *tab = '\0';
            snprintf(services[count].fields[field], sizeof(services[count].fields[field]), "%s", start);
            start = tab ? tab + 1 : NULL;
        }
        count++;
    }
    fclose(file);
    return count;
}

static int save_services(const service_t *services, int count)
{
    FILE *file = fopen(store_path(), "w");
    int i, field;

    if (!file)
        return 0;
    for (i = 0; i < count; i++)
    {
        for (field = 0; field < FIELDS; field++)
            fprintf(file, field ? "\t%s" : "%s", services[i].fields[field]);
        fputc('\n', file);
    }
    fclose(file);
    return 1;
}

static int find_service(const service_t *services, int count, const char *name)
{
    int i;
    for (i = 0; name && i < count; i++)
    {
        if (strcmp(services[i].fields[0], name) == 0)
            return i;
    }
    return -1;
}

static int new_service_handle(const char *name)
{
    if (s_handle_count >= MAX_HANDLES)
        return 0;
    s_handles[s_handle_count] = strdup(name);
    return FIRST_SERVICE_HANDLE + s_handle_count++;
}

static const char *handle_name(int handle)
{
    int index = handle - FIRST_SERVICE_HANDLE;
    return (index >= 0 && index < s_handle_count) ? s_handles[index] : NULL;
}

static void set_text(service_t *service, int field, const char *value)
{
    snprintf(service->fields[field], sizeof(service->fields[field]), "%s", value ? value : "");
}

static void set_number(service_t *service, int field, int value)
{
    snprintf(service->fields[field], sizeof(service->fields[field]), "%d", value);
}

int OpenSCManager(const char *machineName, const char *databaseName, int desiredAccess)
{
    return SCM_HANDLE;
}

int CloseServiceHandle(int handle)
{
    return 1;
}

int LockServiceDatabase(int handle)
{
    return handle == SCM_HANDLE ? SCM_HANDLE + 1 : 0;
}

int UnlockServiceDatabase(int handle)
{
    return 1;
}

int CreateService(int scm, const char *serviceName, const char *displayName, int desiredAccess,
                  int serviceType, int startType, int errorControl, const char *pathName,
                  const char *loadOrderGroup, const char *tagId, const char *dependencies,
                  const char *serviceStartName, const char *password)
{
    static service_t services[MAX_SERVICES + 1];
    int count;

    if (scm != SCM_HANDLE || !serviceName)
    {
        set_last_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    count = load_services(services);
    if (find_service(services, count, serviceName) >= 0)
    {
        set_last_error(ERROR_SERVICE_EXISTS);
        return 0;
    }
    memset(&services[count], 0, sizeof(service_t));
    set_text(&services[count], 0, serviceName);
    set_text(&services[count], 1, displayName);
    set_number(&services[count], 2, serviceType);
    set_number(&services[count], 3, startType);
    set_number(&services[count], 4, errorControl);
    set_text(&services[count], 5, pathName);
    set_text(&services[count], 6, serviceStartName);
    if (!save_services(services, count + 1))
        return 0;
    set_last_error(0);
    return new_service_handle(serviceName);
}

int OpenService(int scm, const char *serviceName, int desiredAccess)
{
    static service_t services[MAX_SERVICES];
    int count = load_services(services);

    if (scm != SCM_HANDLE || find_service(services, count, serviceName) < 0)
    {
        set_last_error(ERROR_SERVICE_DOES_NOT_EXIST);
        return 0;
    }
    set_last_error(0);
    return new_service_handle(serviceName);
}

int ChangeServiceConfig(int service, int serviceType, int startType, int errorControl,
                        const char *binaryPathName, const char *loadOrderGroup, void *tagId,
                        const char *dependencies, const char *serviceStartName,
                        const char *password, const char *displayName)
{
    static service_t services[MAX_SERVICES];
    int count = load_services(services);
    int index = find_service(services, count, handle_name(service));

    if (index < 0)
    {
        set_last_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    if (displayName)
        set_text(&services[index], 1, displayName);
    if (serviceType != -1)
        set_number(&services[index], 2, serviceType);
    if (startType != -1)
        set_number(&services[index], 3, startType);
    if (errorControl != -1)
        set_number(&services[index], 4, errorControl);
    if (binaryPathName)
        set_text(&services[index], 5, binaryPathName);
    if (serviceStartName)
        set_text(&services[index], 6, serviceStartName);
    set_last_error(0);
    return save_services(services, count);
}
