/*
 * Stand-in for Windows' mpr.dll (the network provider), so that WindowsNetworkSharesManager runs
 * under Mono on Linux: built as libmpr.so beside the library, which Mono loads for
 * DllImport("mpr.dll"). It does not reach any server; it keeps a table of mapped local names
 * (compared without case) to remote names in memory, and holds only the four functions that the
 * library declares, in the forms it marshals. The strings of the first three calls come as UTF-8;
 * WNetGetUniversalName's local path comes as UTF-16, and the text it writes is single-byte
 * (UTF-8), which is what Marshal.PtrToStringAuto reads under Mono on Linux.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_MORE_DATA 234
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_NOT_CONNECTED 2250

typedef struct
{
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

typedef struct mapping
{
    char *local, *remote;
    struct mapping *next;
} mapping;

static mapping *mappings;

/* The slot that holds the mapping of the first len characters of local, or the empty slot at the end. */
static mapping **find(const char *local, size_t len)
{
    mapping **slot = &mappings;
    while (*slot && !(strlen((*slot)->local) == len && strncasecmp((*slot)->local, local, len) == 0))
    {
        slot = &(*slot)->next;
    }
    return slot;
}

uint32_t WNetAddConnection2(NETRESOURCE *resource, const char *password, const char *user, uint32_t flags)
{
    mapping **slot = find(resource->lpLocalName, strlen(resource->lpLocalName));
    if (*slot)
    {
        return ERROR_ALREADY_ASSIGNED;
    }
    *slot = calloc(1, sizeof(mapping));
    (*slot)->local = strdup(resource->lpLocalName);
    (*slot)->remote = strdup(resource->lpRemoteName);
    return 0;
}

uint32_t WNetAddConnection3(void *owner, NETRESOURCE *resource, const char *password, const char *user, uint32_t flags)
{
    return WNetAddConnection2(resource, password, user, flags);
}

uint32_t WNetCancelConnection2(const char *name, uint32_t flags, int32_t force)
{
    mapping **slot = find(name, strlen(name));
    mapping *found = *slot;
    if (!found)
    {
        return ERROR_NOT_CONNECTED;
    }
    *slot = found->next;
    free(found->local);
    free(found->remote);
    free(found);
    return 0;
}

/* Level 1 (UNIVERSAL_NAME_INFO): one pointer, then the remote name and the rest of the path it points to. */
int32_t WNetGetUniversalName(const uint16_t *localPath, int32_t infoLevel, char *buffer, int32_t *bufferSize)
{
    char path[4096];
    size_t length = 0;
    for (; *localPath && length < sizeof(path) - 4; localPath++)
    {
        uint32_t c = *localPath;
        if (c >= 0xd800 && c < 0xdc00 && localPath[1] >= 0xdc00 && localPath[1] < 0xe000)
        {
            c = 0x10000 + ((c - 0xd800) << 10) + (*++localPath - 0xdc00);
        }
        if (c < 0x80)
        {
            path[length++] = (char)c;
            continue;
        }
        static const unsigned char lead[] = { 0, 0xc0, 0xe0, 0xf0 };
        int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        path[length++] = (char)(lead[extra] | (c >> (6 * extra)));
        while (extra--)
        {
            path[length++] = (char)(0x80 | ((c >> (6 * extra)) & 0x3f));
        }
    }
    path[length] = 0;

    size_t split = strcspn(path, "\\/");
    mapping *found = *find(path, split);
    if (!found)
    {
        return ERROR_NOT_CONNECTED;
    }
    int32_t needed = (int32_t)(sizeof(char *) + strlen(found->remote) + strlen(path + split) + 1);
    if (*bufferSize < needed)
    {
        *bufferSize = needed;
        return ERROR_MORE_DATA;
    }
    char *text = buffer + sizeof(char *);
    memcpy(buffer, &text, sizeof(char *));
    strcpy(text, found->remote);
    strcat(text, path + split);
    return 0;
}
