/*
 * Stand-in for the partner's native SDK, esdk_native.dll, which no registry serves. Built by the
 * test project only (gcc -shared -fPIC ... -lcrypto), under that exact file name, so that
 * src/EsdkHost.cs can run its consent jobs on this machine; the product build uses the partner's
 * real DLL. It checks the host's key for real with libcrypto: the SPKI must be a P-256 key and
 * the DER signature over a fresh challenge must verify. State, reason and events follow the calls.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

#define ESDK_OK 0
#define ESDK_INVALID_INPUT 1
#define ESDK_SDK_ERROR 2
#define ESDK_BUFFER_TOO_SMALL 3
#define ESDK_NO_EVENT 4

#define MAX_DNS 16
#define MAX_EVENTS 32

/* Mirrors EsdkNative.EsdkKeyV1, EsdkDnsV1 and EsdkNetworkV1 field for field. */
typedef struct {
    uint32_t abi_version;
    void *ctx;
    int (*public_key_spki)(void *ctx, uint8_t *out, size_t cap, size_t *len);
    int (*sign_message)(void *ctx, const uint8_t *msg, size_t len, uint8_t *out, size_t cap, size_t *actual);
    int (*security_level)(void *ctx);
    void (*release)(void *ctx);
} EsdkKeyV1;

typedef struct {
    uint8_t address[16];
    uint32_t scope_id;
    uint16_t port;
    uint8_t family;
} EsdkDnsV1;

typedef struct {
    uint8_t available;
    uint8_t has_identity;
    uint8_t identity[32];
    size_t dns_count;
    EsdkDnsV1 dns[MAX_DNS];
} EsdkNetworkV1;

typedef struct {
    EsdkKeyV1 key;
    EVP_PKEY *public_key;
    const char *state;
    const char *reason;
    int security_level;
    EsdkNetworkV1 network;
    char *events[MAX_EVENTS]; /* a ring, oldest at first_event */
    int first_event, event_count;
} Esdk;

static void drop_oldest_event(Esdk *sdk)
{
    free(sdk->events[sdk->first_event]);
    sdk->first_event = (sdk->first_event + 1) % MAX_EVENTS;
    sdk->event_count--;
}

/* Queues one event; when the ring is full the oldest is dropped. */
static void push_event(Esdk *sdk, const char *json)
{
    if (sdk->event_count == MAX_EVENTS)
        drop_oldest_event(sdk);
    sdk->events[(sdk->first_event + sdk->event_count) % MAX_EVENTS] = strdup(json);
    sdk->event_count++;
}

static int is_p256(EVP_PKEY *pkey)
{
    char group[64];
    size_t len = 0;
    return EVP_PKEY_get_base_id(pkey) == EVP_PKEY_EC
        && EVP_PKEY_get_group_name(pkey, group, sizeof group, &len) == 1
        && strcmp(group, "prime256v1") == 0;
}

int esdk_initialize(const EsdkKeyV1 *key, const uint8_t *state_dir, size_t state_dir_len,
                    const uint8_t *partner_token, size_t partner_token_len, void **sdk_out)
{
    uint8_t spki[256];
    size_t spki_len = 0;
    const uint8_t *p = spki;
    EVP_PKEY *pkey;
    Esdk *sdk;

    if (!key || !sdk_out || key->abi_version != 1 || !key->public_key_spki || !key->sign_message
        || !key->security_level || !key->release || !state_dir || state_dir_len == 0
        || !partner_token || partner_token_len == 0)
        return ESDK_INVALID_INPUT;
    if (key->public_key_spki(key->ctx, spki, sizeof spki, &spki_len) != 0 || spki_len > sizeof spki)
        return ESDK_SDK_ERROR;
    pkey = d2i_PUBKEY(NULL, &p, (long)spki_len);
    if (!pkey || p != spki + spki_len || !is_p256(pkey)) {
        EVP_PKEY_free(pkey);
        return ESDK_SDK_ERROR;
    }
    sdk = calloc(1, sizeof *sdk);
    if (!sdk) {
        EVP_PKEY_free(pkey);
        return ESDK_SDK_ERROR;
    }
    sdk->key = *key;
    sdk->public_key = pkey;
    sdk->state = "initialized";
    sdk->reason = "";
    sdk->security_level = -1;
    *sdk_out = sdk;
    return ESDK_OK;
}

int esdk_start(Esdk *sdk)
{
    uint8_t challenge[32], signature[80];
    size_t signature_len = 0;
    int verified = 0;
    EVP_MD_CTX *md;

    if (!sdk)
        return ESDK_INVALID_INPUT;
    if (RAND_bytes(challenge, sizeof challenge) != 1)
        return ESDK_SDK_ERROR;
    if (sdk->key.sign_message(sdk->key.ctx, challenge, sizeof challenge, signature, sizeof signature,
                              &signature_len) == 0 && signature_len <= sizeof signature) {
        md = EVP_MD_CTX_new();
        verified = md && EVP_DigestVerifyInit(md, NULL, EVP_sha256(), NULL, sdk->public_key) == 1
            && EVP_DigestVerify(md, signature, signature_len, challenge, sizeof challenge) == 1;
        EVP_MD_CTX_free(md);
    }
    if (!verified) {
        sdk->state = "error";
        sdk->reason = "SIGNATURE_REJECTED";
        return ESDK_SDK_ERROR;
    }
    sdk->security_level = sdk->key.security_level(sdk->key.ctx);
    sdk->state = "running";
    push_event(sdk, "{\"event\":\"started\"}");
    return ESDK_OK;
}

int esdk_stop(Esdk *sdk)
{
    if (!sdk)
        return ESDK_INVALID_INPUT;
    sdk->state = "stopped";
    push_event(sdk, "{\"event\":\"stopped\"}");
    return ESDK_OK;
}

int esdk_network_update(Esdk *sdk, const EsdkNetworkV1 *net)
{
    char event[96];
    size_t i;
    int valid;

    if (!sdk || !net)
        return ESDK_INVALID_INPUT;
    valid = net->dns_count <= MAX_DNS && net->available == (net->dns_count > 0);
    for (i = 0; valid && i < net->dns_count; i++)
        valid = net->dns[i].family == 4 || net->dns[i].family == 6;
    if (!valid) {
        sdk->state = "error";
        sdk->reason = "BAD_NETWORK";
        push_event(sdk, "{\"event\":\"network\",\"error\":\"BAD_NETWORK\"}");
        return ESDK_INVALID_INPUT;
    }
    sdk->network = *net;
    sdk->reason = net->available ? "" : "NO_NETWORK";
    snprintf(event, sizeof event, "{\"event\":\"network\",\"available\":%d,\"dns_count\":%zu}",
             net->available, net->dns_count);
    push_event(sdk, event);
    return ESDK_OK;
}

/* Writes json with its NUL when it fits; *required is its length counting the NUL. */
static int write_json(const char *json, uint8_t *buf, size_t cap, size_t *required)
{
    size_t len = strlen(json) + 1;
    *required = len;
    if (!buf || cap < len)
        return ESDK_BUFFER_TOO_SMALL;
    memcpy(buf, json, len);
    return ESDK_OK;
}

int esdk_status_json(Esdk *sdk, uint8_t *buf, size_t cap, size_t *required)
{
    char json[160];

    if (!sdk || !required)
        return ESDK_INVALID_INPUT;
    snprintf(json, sizeof json, "{\"state\":\"%s\",\"reason\":\"%s\",\"security_level\":%d,\"dns_count\":%zu}",
             sdk->state, sdk->reason, sdk->security_level, sdk->network.dns_count);
    return write_json(json, buf, cap, required);
}

int esdk_events_next(Esdk *sdk, uint8_t *buf, size_t cap, size_t *required)
{
    int rc;

    if (!sdk || !required)
        return ESDK_INVALID_INPUT;
    if (sdk->event_count == 0) {
        *required = 0;
        return ESDK_NO_EVENT;
    }
    rc = write_json(sdk->events[sdk->first_event], buf, cap, required);
    if (rc == ESDK_OK)
        drop_oldest_event(sdk);
    return rc;
}

int esdk_destroy(Esdk *sdk)
{
    if (!sdk)
        return ESDK_INVALID_INPUT;
    sdk->key.release(sdk->key.ctx);
    while (sdk->event_count > 0)
        drop_oldest_event(sdk);
    EVP_PKEY_free(sdk->public_key);
    free(sdk);
    return ESDK_OK;
}
