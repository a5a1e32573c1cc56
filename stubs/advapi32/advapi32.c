/*
 * Stand-in for the Windows service control manager (advapi32.dll) and for kernel32.dll's
 * GetLastError, so that Valrovio.Framework.Service.ServiceConfiguration runs under Mono on Linux.
 * It is not the Windows service manager: it starts no service. It keeps the configuration of the
 * services in a plain text file, one line a service, fields separated by tabs:
 *   name, display name, type, start type, error control, binary path, start name
 * The file is the one named by the environment variable SCM_STANDIN_FILE, or services.txt in the
 * current folder. The same code is built as libadvapi32.so and libkernel32.so; the last error
 * is kept in the process environment so that both copies see it. Handles are pointers, as on
 * Windows: the manager's is a static object's address, a service's the address of its name,
 * kept in a table until CloseServiceHandle frees it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define SERVICE_INTERACTIVE_PROCESS 0x100
#define MAX_SERVICES 256
#define MAX_HANDLES 1024
#define FIELDS 7
#define LINE_SIZE 4096

typedef struct
{
    char fields[FIELDS][LINE_SIZE / FIELDS];
} service_t;

static char s_manager, s_lock;
static char *s_handles[MAX_HANDLES];
#define SCM_HANDLE ((intptr_t)&s_manager)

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

/* The slot of an open service handle, or -1; a zero handle finds the first free slot. */
static int handle_slot(intptr_t handle)
{
    int i;
    for (i = 0; i < MAX_HANDLES; i++)
    {
        if ((intptr_t)s_handles[i] == handle)
            return i;
    }
    return -1;
}

static intptr_t new_service_handle(const char *name)
{
    int slot = handle_slot(0);
    if (slot < 0)
        return 0;
    s_handles[slot] = strdup(name);
    return (intptr_t)s_handles[slot];
}

static const char *handle_name(intptr_t handle)
{
    int slot = handle ? handle_slot(handle) : -1;
    return slot >= 0 ? s_handles[slot] : NULL;
}

static void set_text(service_t *service, int field, const char *value)
{
    snprintf(service->fields[field], sizeof(service->fields[field]), "%s", value ? value : "");
}

static void set_number(service_t *service, int field, int value)
{
    snprintf(service->fields[field], sizeof(service->fields[field]), "%d", value);
}

intptr_t OpenSCManager(const char *machineName, const char *databaseName, int desiredAccess)
{
    return SCM_HANDLE;
}

int CloseServiceHandle(intptr_t handle)
{
    int slot = handle ? handle_slot(handle) : -1;
    if (slot < 0)
        return handle == SCM_HANDLE;
    free(s_handles[slot]);
    s_handles[slot] = NULL;
    return 1;
}

intptr_t LockServiceDatabase(intptr_t handle)
{
    return handle == SCM_HANDLE ? (intptr_t)&s_lock : 0;
}

int UnlockServiceDatabase(intptr_t handle)
{
    return 1;
}

intptr_t CreateService(intptr_t scm, const char *serviceName, const char *displayName, int desiredAccess,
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
    /* Only LocalSystem (no account name) may run a service that interacts with the desktop. */
    if ((serviceType & SERVICE_INTERACTIVE_PROCESS) && serviceStartName && strcasecmp(serviceStartName, "LocalSystem") != 0
        && strcasecmp(serviceStartName, ".\\LocalSystem") != 0)
    {
        set_last_error(ERROR_INVALID_PARAMETER);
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

intptr_t OpenService(intptr_t scm, const char *serviceName, int desiredAccess)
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

int ChangeServiceConfig(intptr_t service, int serviceType, int startType, int errorControl,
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
