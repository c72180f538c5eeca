/* Stand-in for netcammng.dll, the maker's native device library: answers LocalConnection's commands without touching any device. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NC_FUNCTION_SUCCESS 0
#define NC_FUNCTION_ERROR -1
#define STATUS_OK 200
#define STATUS_INTERNAL_ERROR 500

/* Names the JSON file that Scan returns ({"devices":[...]}, as Utils.ParseJsonDevices reads it). */
#define SCAN_FILE_VARIABLE "NETCAMMNG_SCAN_FILE"

static char *plugin_path;      /* the folder given to InitDeploymentClientWrapper */
static char upgrade_guid[64];  /* the GUID handed out by the last UpgradeStart */
static unsigned upgrade_count;

int InitDeploymentClientWrapper(const char *ccmPath)
{
    size_t n = ccmPath ? strlen(ccmPath) + 1 : 1;

    free(plugin_path);
    plugin_path = malloc(n);
    if (!plugin_path)
        return NC_FUNCTION_ERROR;
    memcpy(plugin_path, ccmPath ? ccmPath : "", n);
    return NC_FUNCTION_SUCCESS;
}

int FreeDeploymentClientWrapper(void)
{
    free(plugin_path);
    plugin_path = NULL;
    upgrade_guid[0] = '\0';
    return NC_FUNCTION_SUCCESS;
}

static int reply(char *content, int contentLength, int *httpStatus, int status, const char *json)
{
    snprintf(content, contentLength, "%s", json);
    *httpStatus = status;
    return NC_FUNCTION_SUCCESS;
}

/* Copies the scan file into content; no file named gives no devices. */
static int scan(char *content, int contentLength, int *httpStatus)
{
    const char *name = getenv(SCAN_FILE_VARIABLE);
    FILE *f;
    size_t n;

    if (!name || !*name)
        return reply(content, contentLength, httpStatus, STATUS_OK, "{\"devices\":[]}");
    f = fopen(name, "rb");
    if (!f)
        return reply(content, contentLength, httpStatus, STATUS_INTERNAL_ERROR, "{\"error\":\"scan file not readable\"}");
    n = fread(content, 1, contentLength - 1, f);
    content[n] = '\0';
    fclose(f);
    *httpStatus = STATUS_OK;
    return NC_FUNCTION_SUCCESS;
}

/* True when the JSON parameters hold "upgradeGuid":"<the GUID last handed out>". */
static int has_upgrade_guid(const char *httpParams)
{
    const char *key = "\"upgradeGuid\":\"";
    const char *p = httpParams ? strstr(httpParams, key) : NULL;
    size_t n = strlen(upgrade_guid);

    if (!p || n == 0)
        return 0;
    p += strlen(key);
    return strncmp(p, upgrade_guid, n) == 0 && p[n] == '"';
}

int ProcessDeploymentClientCommand(const char *commandName, const char *httpParams,
    const unsigned char *postData, int postDataLength,
    char *content, int contentLength, char *contentType, int contentTypeLength,
    int *httpStatus, char *httpHeaders, int httpHeadersLength)
{
    char json[128];

    (void)postData;
    (void)postDataLength;
    if (!commandName || !content || contentLength <= 0 || !httpStatus)
        return NC_FUNCTION_ERROR;
    if (contentType && contentTypeLength > 0)
        snprintf(contentType, contentTypeLength, "application/json");
    if (httpHeaders && httpHeadersLength > 0)
        httpHeaders[0] = '\0';

    if (strcmp(commandName, "GetVersion") == 0)
        return reply(content, contentLength, httpStatus, STATUS_OK, "{\"version\":\"1.0.0.0\"}");
    if (strcmp(commandName, "Scan") == 0)
        return scan(content, contentLength, httpStatus);
    if (strcmp(commandName, "LogPath") == 0 || strcmp(commandName, "Blink") == 0
        || strcmp(commandName, "ChangePassword") == 0 || strcmp(commandName, "SetAddress") == 0)
        return reply(content, contentLength, httpStatus, STATUS_OK, "{}");
    if (strcmp(commandName, "UpgradeStart") == 0)
    {
        snprintf(upgrade_guid, sizeof upgrade_guid, "6e63616d-0000-4000-8000-%012u", ++upgrade_count);
        snprintf(json, sizeof json, "{\"upgradeGuid\":\"%s\"}", upgrade_guid);
        return reply(content, contentLength, httpStatus, STATUS_OK, json);
    }
    if (strcmp(commandName, "UpgradeChunk") == 0)
    {
        if (has_upgrade_guid(httpParams))
            return reply(content, contentLength, httpStatus, STATUS_OK, "{}");
        return reply(content, contentLength, httpStatus, STATUS_INTERNAL_ERROR, "{\"error\":\"unknown upgradeGuid\"}");
    }
    return reply(content, contentLength, httpStatus, STATUS_INTERNAL_ERROR, "{\"error\":\"unknown command\"}");
}
