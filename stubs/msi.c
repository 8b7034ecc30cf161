/* Stand-in for the Windows Installer engine (msi.dll), built to libmsi.so: only the functions that DTF's
   Session calls on the custom actions' paths, under their plain names, with UTF-16 strings. It reads no
   package: each session that MsiOpenPackageEx hands out starts with an empty property table. It prints each
   message that is processed and each property that is set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define MAX_HANDLES 4096

typedef uint16_t wchar16;

struct property
{
	wchar16 *name;
	wchar16 *value;
	struct property *next;
};

/* A session holds properties; a record holds field_count + 1 fields, field 0 being its format string. */
struct handle
{
	int used;
	struct property *properties;
	unsigned field_count;
	wchar16 **fields;
};

static struct handle handles[MAX_HANDLES];
static const wchar16 empty[1];

static size_t wlen(const wchar16 *s)
{
	size_t n = 0;
	while (s && s[n])
	{
		n++;
	}
	return n;
}

static wchar16 *wdup(const wchar16 *s)
{
	size_t n = wlen(s);
	wchar16 *copy = malloc((n + 1) * sizeof(wchar16));
	memcpy(copy, n ? s : empty, n * sizeof(wchar16));
	copy[n] = 0;
	return copy;
}

static int weq(const wchar16 *a, const wchar16 *b)
{
	size_t n = wlen(a);
	return n == wlen(b) && memcmp(a, b, n * sizeof(wchar16)) == 0;
}

/* Writes a UTF-16 string to standard output as UTF-8. */
static void put(const wchar16 *s)
{
	for (size_t i = 0; s && s[i]; i++)
	{
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
		{
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		}
		if (c < 0x80)
		{
			putchar(c);
		}
		else if (c < 0x800)
		{
			printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
		}
		else
		{
			printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
		}
	}
}

static int new_handle(void)
{
	for (int h = 1; h < MAX_HANDLES; h++)
	{
		if (!handles[h].used)
		{
			memset(&handles[h], 0, sizeof(struct handle));
			handles[h].used = 1;
			return h;
		}
	}
	return 0;
}

static struct handle *get_handle(int h)
{
	return h > 0 && h < MAX_HANDLES && handles[h].used ? &handles[h] : NULL;
}

static struct property *find_property(struct handle *session, const wchar16 *name)
{
	for (struct property *p = session->properties; p; p = p->next)
	{
		if (weq(p->name, name))
		{
			return p;
		}
	}
	return NULL;
}

uint32_t MsiOpenPackageEx(const wchar16 *package_path, uint32_t options, int32_t *session)
{
	*session = new_handle();
	return *session ? ERROR_SUCCESS : ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}

/* Every action runs as an immediate action: no run mode is set. */
int32_t MsiGetMode(int32_t session, uint32_t run_mode)
{
	return 0;
}

uint32_t MsiGetProperty(int32_t session, const wchar16 *name, wchar16 *buffer, uint32_t *buffer_length)
{
	struct handle *s = get_handle(session);
	if (!s || !name)
	{
		return s ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
	}
	struct property *p = find_property(s, name);
	const wchar16 *value = p ? p->value : empty;
	uint32_t length = wlen(value);
	uint32_t room = buffer_length ? *buffer_length : 0;
	if (buffer_length)
	{
		*buffer_length = length;
	}
	if (!buffer || room <= length)
	{
		if (buffer && room > 0)
		{
			buffer[0] = 0;
		}
		return buffer ? ERROR_MORE_DATA : ERROR_SUCCESS;
	}
	memcpy(buffer, value, length * sizeof(wchar16));
	buffer[length] = 0;
	return ERROR_SUCCESS;
}

uint32_t MsiSetProperty(int32_t session, const wchar16 *name, const wchar16 *value)
{
	struct handle *s = get_handle(session);
	if (!s || !name || !name[0])
	{
		return s ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
	}
	struct property *p = find_property(s, name);
	if (!p)
	{
		p = calloc(1, sizeof(struct property));
		p->name = wdup(name);
		p->next = s->properties;
		s->properties = p;
	}
	free(p->value);
	p->value = wdup(value);
	printf("Property: ");
	put(name);
	printf(" = ");
	put(value);
	printf("\n");
	fflush(stdout);
	return ERROR_SUCCESS;
}

int32_t MsiCreateRecord(uint32_t field_count)
{
	int h = new_handle();
	if (h)
	{
		handles[h].field_count = field_count;
		handles[h].fields = calloc(field_count + 1, sizeof(wchar16 *));
	}
	return h;
}

uint32_t MsiRecordGetFieldCount(int32_t record)
{
	struct handle *r = get_handle(record);
	return r ? r->field_count : (uint32_t)-1;
}

uint32_t MsiRecordSetString(int32_t record, uint32_t field, const wchar16 *value)
{
	struct handle *r = get_handle(record);
	if (!r || !r->fields || field > r->field_count)
	{
		return r ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
	}
	free(r->fields[field]);
	r->fields[field] = wdup(value);
	return ERROR_SUCCESS;
}

/* Prints the record's format string, as the install log would show it; returns IDOK. */
int32_t MsiProcessMessage(int32_t session, uint32_t message_type, int32_t record)
{
	struct handle *r = get_handle(record);
	if (!get_handle(session) || !r || !r->fields)
	{
		return -1;
	}
	printf("Log: ");
	put(r->fields[0]);
	printf("\n");
	fflush(stdout);
	return 1;
}

uint32_t MsiCloseHandle(int32_t h)
{
	struct handle *handle = get_handle(h);
	if (!handle)
	{
		return h ? ERROR_INVALID_HANDLE : ERROR_SUCCESS;
	}
	while (handle->properties)
	{
		struct property *p = handle->properties;
		handle->properties = p->next;
		free(p->name);
		free(p->value);
		free(p);
	}
	for (unsigned i = 0; handle->fields && i <= handle->field_count; i++)
	{
		free(handle->fields[i]);
	}
	free(handle->fields);
	handle->used = 0;
	return ERROR_SUCCESS;
}
