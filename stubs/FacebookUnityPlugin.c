/* Stand-in for the native iOS plugin that FacebookSession.cs calls, and for the sign-in service
 * behind it: one session kept in memory, no network. It answers as Unity's iOS plugins do, through
 * UnitySendMessage, which the UnityEngine stand-in fills when it loads this library. A C# bool is a
 * 4-byte int here, and a returned string is malloc'd, for the runtime frees it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

void (*UnitySendMessage)(const char *objectName, const char *methodName, const char *message);

static char *permissions, *defaultAudience, *objectName, *accessToken, *lastGetPath;
static const char *state = "CREATED", *loginType = "NONE";
static int sessionCookie, loggingLevel, tokensIssued, supported = 1;
static long long expirationDate;

static char *copy(const char *s) {
    return strcpy(malloc(strlen(s) + 1), s);
}

static void keep(char **field, const char *value) {
    free(*field);
    *field = copy(value ? value : "");
}

/* s as a JSON string, quoted and escaped; the caller frees it */
static char *quote(const char *s) {
    char *out = malloc(strlen(s) * 6 + 3), *o = out;
    *o++ = '"';
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') o += sprintf(o, "\\%c", *s);
        else if ((unsigned char)*s < 0x20) o += sprintf(o, "\\u%04x", *s);
        else *o++ = *s;
    }
    strcpy(o, "\"");
    return out;
}

static void send(const char *method, const char *json) {
    if (UnitySendMessage) UnitySendMessage(objectName, method, json);
}

static void setState(const char *newState) {
    char json[128];
    state = newState;
    snprintf(json, sizeof json, "{\"cookie\":%d,\"state\":\"%s\"}", sessionCookie, state);
    send("OnFacebookSessionStateChanged", json);
}

static int isOpen(void) {
    return !strcmp(state, "OPENED") || !strcmp(state, "OPENED_TOKEN_UPDATED");
}

/* replies with the result, or with an error while the session is not open */
static void reply(const char *method, int cookie, const char *extra, const char *result) {
    char *json = malloc(strlen(result) + 256);
    if (isOpen())
        sprintf(json, "{\"cookie\":%d%s,\"result\":%s}", cookie, extra, result);
    else
        sprintf(json, "{\"cookie\":%d,\"error\":{\"category\":\"AUTHENTICATION_REOPEN_SESSION\","
                "\"errorcode\":401,\"errormessage\":\"The session is not open.\"}}", cookie);
    send(method, json);
    free(json);
}

static void addPermissions(const char *more) {
    char *all = malloc(strlen(permissions) + strlen(more) + 2);
    sprintf(all, *permissions && *more ? "%s,%s" : "%s%s", permissions, more);
    free(permissions);
    permissions = all;
    setState("OPENED_TOKEN_UPDATED");
}

int _FacebookUnityPluginIsSupported(void) {
    return supported;
}

/* Not the plugin's: a test's own call plays a device that the plugin does not support. */
void FacebookUnityPluginStandInSetSupported(int value) {
    supported = value;
}

int _FacebookUnityPluginInit(const char *perms, const char *audience, const char *gameObjectName, int cookie) {
    if (!supported) return 0;
    keep(&permissions, perms);
    keep(&defaultAudience, audience);
    keep(&objectName, gameObjectName);
    sessionCookie = cookie;
    state = accessToken ? "CREATED_TOKEN_LOADED" : "CREATED";
    return 1;
}

void _FacebookUnityPluginSetLoggingLevel(int level) {
    loggingLevel = level;
}

int _FacebookUnityPluginOpenForRead(void) {
    char token[64];
    if (strcmp(state, "CREATED") && strcmp(state, "CREATED_TOKEN_LOADED")) return 0;
    setState("OPENING");
    if (!accessToken) {
        snprintf(token, sizeof token, "stand-in-token-%d-%lld", ++tokensIssued, (long long)time(NULL));
        keep(&accessToken, token);
        expirationDate = (long long)time(NULL) + 60LL * 24 * 60 * 60;
        loginType = "TEST_USER";
    }
    setState("OPENED");
    return 1;
}

void _FacebookUnityPluginClose(int clearToken) {
    setState("CLOSED");
    if (clearToken) {
        free(accessToken);
        accessToken = NULL;
        expirationDate = 0;
        loginType = "NONE";
    }
}

char *_FacebookUnityPluginGetState(void) {
    return copy(state);
}

char *_FacebookUnityPluginGetAccessToken(void) {
    return copy(accessToken ? accessToken : "");
}

long long _FacebookUnityPluginGetExpirationDate(void) {
    return expirationDate;
}

char *_FacebookUnityPluginGetLoginType(void) {
    return copy(loginType);
}

char *_FacebookUnityPluginGetPermissions(void) {
    return copy(permissions ? permissions : "");
}

int _FacebookUnityPluginRequestNewReadPermissions(const char *perms) {
    if (!isOpen()) return 0;
    addPermissions(perms);
    return 1;
}

int _FacebookUnityPluginRequestNewPublishPermissions(const char *perms, const char *audience) {
    if (!isOpen()) return 0;
    keep(&defaultAudience, audience);
    addPermissions(perms);
    return 1;
}

int _FacebookUnityPluginShowDialog(const char *action, const char *paramsJSON, int cookie) {
    char *quoted, *result;
    if (!cookie) return 1;
    quoted = quote(action);
    result = malloc(strlen(quoted) + strlen(paramsJSON) + 32);
    sprintf(result, "{\"action\":%s,\"params\":%s}", quoted, paramsJSON);
    reply("OnFacebookSessionDialogComplete", cookie, "", result);
    free(quoted);
    free(result);
    return 1;
}

int _FacebookUnityPluginGraphRequest(const char *graphPath, const char *paramsJSON, const char *httpMethod, int cookie) {
    char *quoted, *result;
    int fromCache = 0;
    if (!cookie) return 1;
    if (isOpen() && !strcmp(httpMethod, "GET")) {
        fromCache = lastGetPath && !strcmp(lastGetPath, graphPath);
        keep(&lastGetPath, graphPath);
    }
    quoted = quote(graphPath);
    result = malloc(strlen(quoted) + strlen(httpMethod) + strlen(paramsJSON) + 48);
    sprintf(result, "{\"path\":%s,\"method\":\"%s\",\"params\":%s}", quoted, httpMethod, paramsJSON);
    reply("OnFacebookSessionGraphRequestComplete", cookie,
          fromCache ? ",\"isfromcache\":true" : ",\"isfromcache\":false", result);
    free(quoted);
    free(result);
    return 1;
}

void _FacebookUnityPluginTest(void) {
    printf("FacebookUnityPlugin: state=%s token=%s expiration=%lld loginType=%s permissions=%s "
           "defaultAudience=%s loggingLevel=%d\n", state, accessToken ? accessToken : "",
           expirationDate, loginType, permissions ? permissions : "",
           defaultAudience ? defaultAudience : "", loggingLevel);
    fflush(stdout);
}
