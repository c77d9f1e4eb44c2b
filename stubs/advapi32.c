/*
 * Stand-in for the service control calls of Windows' advapi32.dll that ComPlusInstaller imports
 * (built into libadvapi32.so; the calls that take strings carry the ANSI "A" names Mono looks up).
 * There is no service control manager: each call hands out a small non-zero handle or succeeds,
 * but for a second lock of the service database, and each service configuration it is given is
 * written to standard error.
 */
#include <errno.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *lpDescription; } SERVICE_DESCRIPTIONA;

#define ERROR_SERVICE_DATABASE_LOCKED 1055

/* Service name of each handle, by handle value; handles run from 1 to 255. */
static char *names[256];
static int next_handle;
/* Whether the service database is locked: it has one lock at a time. */
static int locked;

static void *new_handle(const char *name)
{
	int handle = next_handle++ % 255 + 1;
	free(names[handle]);
	names[handle] = name ? strdup(name) : NULL;
	return (void *)(intptr_t)handle;
}

static const char *text(const char *value)
{
	return value ? value : "(none)";
}

void *OpenSCManagerA(const char *machine, const char *database, int access)
{
	return new_handle(NULL);
}

void *LockServiceDatabase(void *manager)
{
	if (locked)
	{
		/* Mono reads errno as the last error of an import that sets it. */
		errno = ERROR_SERVICE_DATABASE_LOCKED;
		return NULL;
	}
	locked = 1;
	return new_handle(NULL);
}

int UnlockServiceDatabase(void *lock)
{
	locked = 0;
	return 1;
}

void *OpenServiceA(void *manager, const char *service, int access)
{
	return new_handle(service);
}

int ChangeServiceConfigA(void *service, unsigned type, unsigned start, unsigned error_control,
	const char *binary_path, const char *load_order_group, unsigned *tag_id,
	const char *dependencies, const char *start_name, const char *password,
	const char *display_name)
{
	fprintf(stderr, "advapi32 stand-in: service %s: binary path %s, display name %s\n",
		text(names[(intptr_t)service & 255]), text(binary_path), text(display_name));
	return 1;
}

int ChangeServiceConfig2A(void *service, int info_level, void *info)
{
	if (info_level == 1)
	{
		fprintf(stderr, "advapi32 stand-in: service %s: description %s\n",
			text(names[(intptr_t)service & 255]), text(((SERVICE_DESCRIPTIONA *)info)->lpDescription));
	}
	return 1;
}

int CloseServiceHandle(void *handle)
{
	return 1;
}
