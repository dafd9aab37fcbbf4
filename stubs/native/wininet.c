/* Stand-in for wininet.dll's cookie jar: cookies by host and path, set and read per URL. A
   cookie whose expiry is past is removed. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

struct cookie {
    char host[256], path[256], name[256], value[1024];
    time_t expires; /* 0: for the session */
    struct cookie *next;
};

static struct cookie *jar;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Splits "scheme://host[:port]/path?..." into host and path. */
static void split_url(const char *url, char *host, char *path)
{
    const char *start = strstr(url, "://");
    start = start ? start + 3 : url;
    size_t host_length = strcspn(start, ":/?#");
    snprintf(host, 256, "%.*s", (int)host_length, start);
    const char *rest = start + strcspn(start, "/?#");
    snprintf(path, 256, "%.*s", (int)strcspn(rest, "?#"), *rest == '/' ? rest : "/");
}

static void attribute(const char *data, const char *name, char *value, size_t size)
{
    const char *at = data;
    size_t length = strlen(name);
    while ((at = strchr(at, ';')) != NULL) {
        at += strspn(at, "; ");
        if (strncasecmp(at, name, length) == 0 && at[length] == '=') {
            snprintf(value, size, "%.*s", (int)strcspn(at + length + 1, ";"), at + length + 1);
            return;
        }
    }
}

unsigned InternetSetCookieEx(const char *url, const char *name, const char *data, unsigned flags, void *reserved)
{
    struct cookie entry = { 0 };
    char expires[64] = "";
    if (!url || !data)
        return 0;
    split_url(url, entry.host, entry.path);
    if (!name) {
        name = data;
        size_t length = strcspn(data, "=");
        snprintf(entry.name, sizeof entry.name, "%.*s", (int)length, data);
        data += data[length] ? length + 1 : length;
    } else {
        snprintf(entry.name, sizeof entry.name, "%s", name);
    }
    snprintf(entry.value, sizeof entry.value, "%.*s", (int)strcspn(data, ";"), data);
    attribute(data, "path", entry.path, sizeof entry.path);
    attribute(data, "domain", entry.host, sizeof entry.host);
    if (entry.host[0] == '.')
        memmove(entry.host, entry.host + 1, strlen(entry.host));
    attribute(data, "expires", expires, sizeof expires);
    if (expires[0]) {
        struct tm parsed = { 0 };
        if (strptime(expires, "%a, %d %b %Y %H:%M:%S", &parsed))
            entry.expires = timegm(&parsed);
    }
    pthread_mutex_lock(&lock);
    struct cookie **at = &jar;
    while (*at && !(strcasecmp((*at)->host, entry.host) == 0 && strcmp((*at)->path, entry.path) == 0 && strcmp((*at)->name, entry.name) == 0))
        at = &(*at)->next;
    if (*at) {
        struct cookie *old = *at;
        *at = old->next;
        free(old);
    }
    if (!entry.expires || entry.expires > time(NULL)) {
        struct cookie *added = malloc(sizeof *added);
        *added = entry;
        added->next = jar;
        jar = added;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* The URL's cookies as "name=value; name=value"; FALSE when there are none. */
int InternetGetCookieEx(const char *url, const char *name, char *data, unsigned *size, unsigned flags, void *reserved)
{
    char host[256], path[256], result[8192] = "";
    size_t used = 0;
    split_url(url, host, path);
    time_t now = time(NULL);
    pthread_mutex_lock(&lock);
    for (struct cookie *c = jar; c; c = c->next) {
        size_t host_length = strlen(host), cookie_length = strlen(c->host);
        int host_matches = strcasecmp(host, c->host) == 0 ||
            (host_length > cookie_length && host[host_length - cookie_length - 1] == '.' && strcasecmp(host + host_length - cookie_length, c->host) == 0);
        if (host_matches && strncmp(path, c->path, strlen(c->path)) == 0 && (!c->expires || c->expires > now) && (!name || strcmp(name, c->name) == 0))
            used += snprintf(result + used, sizeof result - used, "%s%s=%s", used ? "; " : "", c->name, c->value);
    }
    pthread_mutex_unlock(&lock);
    if (!used)
        return 0;
    if (!data || *size < used + 1) {
        *size = used + 1;
        return 0;
    }
    memcpy(data, result, used + 1);
    *size = used + 1;
    return 1;
}
