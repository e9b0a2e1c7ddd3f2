/*
 * Stand-in for the parts of kernel32.dll and hhctrl.ocx that DocStorage calls (the host operating
 * system). Mono maps them here through the <dllmap> in DS.dll.config.
 * A "drive" is an absolute folder path: DefineDosDevice makes it a symbolic link to its target,
 * QueryDosDevice reads that link back, HtmlHelpW prints the help file and topic it was asked for.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <limits.h>

#define DDD_REMOVE_DEFINITION 0x00000002

static void to_slashes(char *s, char from, char to)
{
	for (; *s; ++s)
		if (*s == from)
			*s = to;
}

int DefineDosDevice(unsigned int flags, const char *device, const char *target)
{
	char path[PATH_MAX];

	if (device == NULL || *device == '\0')
		return 0;
	if (flags & DDD_REMOVE_DEFINITION)
		return unlink(device) == 0;
	if (target == NULL || strlen(target) >= sizeof(path))
		return 0;
	strcpy(path, target);
	to_slashes(path, '\\', '/');
	while (strlen(path) > 1 && path[strlen(path) - 1] == '/')
		path[strlen(path) - 1] = '\0';
	unlink(device);
	return symlink(path, device) == 0;
}

int QueryDosDevice(const char *device, char *target, int size)
{
	char link[PATH_MAX];
	ssize_t len;

	if (device == NULL || *device == '\0')
		return 0;
	len = readlink(device, link, sizeof(link) - 1);
	if (len < 0 || len + 5 > size)
		return 0;
	link[len] = '\0';
	to_slashes(link, '/', '\\');
	snprintf(target, size, "\\??\\%s", link);
	return (int)strlen(target) + 1;
}

static void print_utf16(const unsigned short *s)
{
	for (; s != NULL && *s; ++s)
		putchar(*s < 0x80 ? (int)*s : '?');
}

int HtmlHelpW(void *caller, const unsigned short *file, unsigned int command, const unsigned short *topic)
{
	printf("HtmlHelp: showing topic ");
	print_utf16(topic);
	printf(" of ");
	print_utf16(file);
	printf("\n");
	fflush(stdout);
	return 1;
}
