/* Stand-in for urlmon.dll: the session's user agent (URLMON_OPTION_USERAGENT) and the
   browser's default one, which for this stand-in is Internet Explorer 11's on Windows 10. */
#include <pthread.h>
#include <string.h>

#define URLMON_OPTION_USERAGENT 0x10000001
#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define E_OUTOFMEMORY ((int)0x8007000E)

static const char *default_agent = "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko";
static char session_agent[1024];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int copy_out(const char *value, char *buffer, unsigned size, unsigned *length)
{
    unsigned needed = strlen(value) + 1;
    if (length)
        *length = needed;
    if (!buffer || size < needed)
        return E_OUTOFMEMORY;
    memcpy(buffer, value, needed);
    return S_OK;
}

int ObtainUserAgentString(unsigned option, char *agent, unsigned *size)
{
    return copy_out(default_agent, agent, *size, size);
}

int UrlMkSetSessionOption(unsigned option, const char *buffer, unsigned length, unsigned reserved)
{
    if (option != URLMON_OPTION_USERAGENT || !buffer || length >= sizeof session_agent)
        return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    memcpy(session_agent, buffer, length);
    session_agent[length] = 0;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

int UrlMkGetSessionOption(unsigned option, char *buffer, unsigned size, unsigned *length, unsigned reserved)
{
    if (option != URLMON_OPTION_USERAGENT)
        return E_INVALIDARG;
    pthread_mutex_lock(&lock);
    int result = copy_out(session_agent[0] ? session_agent : default_agent, buffer, size, length);
    pthread_mutex_unlock(&lock);
    return result;
}
