// Stand-in for the Steam client library (steam_api64), so the mod's Steam code runs without Steam.
//
// Several running instances of the game on one machine are each other's Steam: they share one
// folder holding a presence file per user, a file per lobby and a Unix datagram socket per user.
// Build: gcc -shared -fPIC -O2 -o libsteam_api64.so steam_api64.c   (C99/gnu11, libc only)
//
// Settings (environment variables, read by SteamAPI_Init):
//   STEAM_STANDIN_ID    own 64-bit Steam ID          (default 76561198000000000 + pid)
//   STEAM_STANDIN_NAME  own persona name             (default "Player<pid>")
//   STEAM_STANDIN_DIR   shared folder                (default /tmp/steam-standin)
//
// Shared folder layout:
//   DIR/users/<id>     "name=..\npid=..\nlobby=..\n"; present while SteamAPI_Init..Shutdown (a
//                      user whose pid is dead counts as absent). Friends = every other present user.
//   DIR/lobbies/<id>   owner, type, max, joinable, members, "kv <key>=<value>" lines ('%', '=',
//                      CR and LF escaped as %XX). Written whole via rename; read-modify-write
//                      happens under flock(DIR/lock). Members whose user is absent are ignored.
//   DIR/lobby_counter  last lobby counter; lobby ids are 0x0186000000000000 | counter.
//   DIR/sock/<id>      each user's datagram socket: P2P frames and events (lobby member
//                      entered/left, lobby data changed, invite) for that user.
//
// Callbacks are queued in-process and handed out only by SteamAPI_ManualDispatch_GetNextCallback;
// CreateLobby/JoinLobby results arrive as SteamAPICallCompleted_t (703) and are fetched with
// SteamAPI_ManualDispatch_GetAPICallResult. P2P frames from a peer this side has neither accepted
// nor sent to raise P2PSessionRequest_t once and stay held (invisible to IsP2PPacketAvailable and
// ReadP2PPacket) until AcceptP2PSessionWithUser; CloseP2PSessionWithUser drops them.
// A full receiving socket makes the sender retry (draining its own socket meanwhile) for up to
// 3 seconds, so sends are not dropped. Meant to be called from one thread (the game's loop).
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <signal.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/uio.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

typedef unsigned long long u64;

enum { CB_JOIN_REQUESTED = 333, CB_LOBBY_ENTER = 504, CB_LOBBY_DATA = 505, CB_LOBBY_CHAT = 506,
       CB_LOBBY_CREATED = 513, CB_CALL_COMPLETED = 703, CB_P2P_REQUEST = 1202 };
enum { MAX_MEMBERS = 250, MAX_KEY = 255, MAX_VALUE = 8192, MAX_FRAME = 256 * 1024,
       SEND_RETRY_MS = 3000, GAME_ID = 480 };
enum { DG_P2P = 1, DG_EVENT = 2 };
#define LOBBY_ID_BASE 0x0186000000000000ULL

// Native callback payloads (natural x86-64 alignment, as SteamNative declares them).
typedef struct { int32_t m_hSteamUser, m_iCallback; uint8_t *m_pubParam; int32_t m_cubParam; } CallbackMsg_t;
typedef struct { u64 m_hAsyncCall; int32_t m_iCallback; uint32_t m_cubParam; } SteamAPICallCompleted_t;
typedef struct { int32_t m_eResult; u64 m_ulSteamIDLobby; } LobbyCreated_t;
typedef struct { u64 m_ulSteamIDLobby; uint32_t m_rgfChatPermissions; bool m_bLocked; uint32_t m_EChatRoomEnterResponse; } LobbyEnter_t;
typedef struct { u64 m_ulSteamIDLobby, m_ulSteamIDMember; uint8_t m_bSuccess; } LobbyDataUpdate_t;
typedef struct { u64 m_ulSteamIDLobby, m_ulSteamIDUserChanged, m_ulSteamIDMakingChange; uint32_t m_rgfChatMemberStateChange; } LobbyChatUpdate_t;
typedef struct { u64 m_steamIDLobby, m_steamIDFriend; } GameLobbyJoinRequested_t;
typedef struct { u64 m_gameID; uint32_t m_unGameIP; uint16_t m_usGamePort, m_usQueryPort; u64 m_steamIDLobby; } FriendGameInfo_t;
_Static_assert(sizeof(CallbackMsg_t) == 24 && sizeof(SteamAPICallCompleted_t) == 16, "layout");
_Static_assert(sizeof(LobbyCreated_t) == 16 && sizeof(LobbyEnter_t) == 24, "layout");
_Static_assert(sizeof(LobbyDataUpdate_t) == 24 && sizeof(LobbyChatUpdate_t) == 32, "layout");
_Static_assert(sizeof(GameLobbyJoinRequested_t) == 16 && sizeof(FriendGameInfo_t) == 24, "layout");

// Header in front of every datagram: kind, channel (P2P) or callback id (event), sender.
typedef struct { uint8_t kind, pad[3]; int32_t arg; u64 from; } DgramHeader;

// One queued item: a callback (arg = id), a call result (handle, arg = id) or a frame (from, arg = channel).
typedef struct Node { struct Node *next; int arg; u64 key; uint32_t size; uint8_t data[]; } Node;

typedef struct { u64 id; bool accepted, sent, requested; } Peer;

typedef struct {
    u64 id, owner;
    int type, max, joinable, n, nkv;
    u64 mem[MAX_MEMBERS];
    char **key, **val;
} Lobby;

typedef struct { char name[128]; int pid; u64 lobby; } User;

static struct {
    bool inited, atexit_set;
    u64 id, lobby, next_call;
    int pid, sock, lockfd;
    char name[128], dir[128];
} S = { .sock = -1, .lockfd = -1 };

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static Node *g_callbacks, *g_results, *g_frames, *g_current;
static Peer g_peers[256];
static int g_npeers;
static char g_iface; // the dummy "interface" the accessors return

// ---------------------------------------------------------------- queues
static Node *node_new(int arg, u64 key, const void *p, uint32_t n)
{
    Node *x = malloc(sizeof(Node) + n);
    if (!x) return NULL;
    x->next = NULL; x->arg = arg; x->key = key; x->size = n;
    if (n) memcpy(x->data, p, n);
    return x;
}

static void q_push(Node **q, Node *x)
{
    if (!x) return;
    pthread_mutex_lock(&g_mu);
    while (*q) q = &(*q)->next;
    *q = x;
    pthread_mutex_unlock(&g_mu);
}

static void q_free(Node **q)
{
    while (*q) { Node *x = *q; *q = x->next; free(x); }
}

static void post(int cb, const void *p, uint32_t n) { q_push(&g_callbacks, node_new(cb, 0, p, n)); }

static u64 call_result(int cb, const void *p, uint32_t n)
{
    SteamAPICallCompleted_t done = { ++S.next_call, cb, n };
    q_push(&g_results, node_new(cb, done.m_hAsyncCall, p, n));
    post(CB_CALL_COMPLETED, &done, sizeof done);
    return done.m_hAsyncCall;
}

static Peer *peer(u64 id, bool add)
{
    for (int i = 0; i < g_npeers; i++)
        if (g_peers[i].id == id) return &g_peers[i];
    if (!add) return NULL;
    if (g_npeers == (int)(sizeof g_peers / sizeof g_peers[0])) { // forget a peer with no session
        int i = 0;
        while (i < g_npeers - 1 && (g_peers[i].accepted || g_peers[i].sent)) i++;
        g_peers[i] = g_peers[--g_npeers];
    }
    g_peers[g_npeers] = (Peer){ .id = id };
    return &g_peers[g_npeers++];
}

// ---------------------------------------------------------------- files
static char *fpath(char *buf, const char *sub, u64 id)
{
    snprintf(buf, PATH_MAX, "%s/%s/%llu", S.dir, sub, id);
    return buf;
}

static char *slurp(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    char *buf = NULL; size_t len = 0, cap = 0, r;
    do {
        if (len + 4096 + 1 > cap) { cap = (cap + 4096) * 2; char *b = realloc(buf, cap); if (!b) break; buf = b; }
        r = fread(buf + len, 1, cap - len - 1, f);
        len += r;
    } while (r > 0);
    fclose(f);
    if (buf) buf[len] = 0;
    return buf;
}

static bool put_file(const char *path, const char *data, size_t n)
{
    char tmp[PATH_MAX + 32];
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, S.pid);
    int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0666);
    if (fd < 0) return false;
    size_t off = 0;
    while (off < n) {
        ssize_t w = write(fd, data + off, n - off);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) break;
        off += (size_t)w;
    }
    close(fd);
    if (off < n || rename(tmp, path) != 0) { unlink(tmp); return false; }
    return true;
}

static void mkdir_p(const char *dir)
{
    char p[PATH_MAX];
    snprintf(p, sizeof p, "%s", dir);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0777); *s = '/'; }
    mkdir(p, 0777);
}

static void lock(void) { while (flock(S.lockfd, LOCK_EX) != 0 && errno == EINTR) {} }
static void unlock(void) { flock(S.lockfd, LOCK_UN); }

static bool parse_id(const char *s, u64 *out)
{
    char *end;
    if (!s || !*s || *s < '0' || *s > '9') return false;
    *out = strtoull(s, &end, 10);
    return *end == 0 && *out != 0;
}

// ---------------------------------------------------------------- presence
static void write_presence(void)
{
    char p[PATH_MAX], buf[512];
    int n = snprintf(buf, sizeof buf, "name=%s\npid=%d\nlobby=%llu\n", S.name, S.pid, S.lobby);
    put_file(fpath(p, "users", S.id), buf, (size_t)n);
}

static void set_my_lobby(u64 lobby)
{
    S.lobby = lobby;
    write_presence();
}

// True if the user's file exists and its process is alive; u is filled whenever the file exists.
static bool load_user(u64 id, User *u)
{
    memset(u, 0, sizeof *u);
    if (id == S.id) {
        snprintf(u->name, sizeof u->name, "%s", S.name);
        u->pid = S.pid; u->lobby = S.lobby;
        return S.inited;
    }
    char p[PATH_MAX], *s = slurp(fpath(p, "users", id)), *save = NULL;
    if (!s) return false;
    for (char *l = strtok_r(s, "\n", &save); l; l = strtok_r(NULL, "\n", &save)) {
        if (!strncmp(l, "name=", 5)) snprintf(u->name, sizeof u->name, "%s", l + 5);
        else if (!strncmp(l, "pid=", 4)) u->pid = atoi(l + 4);
        else if (!strncmp(l, "lobby=", 6)) u->lobby = strtoull(l + 6, NULL, 10);
    }
    free(s);
    return u->pid > 0 && (kill(u->pid, 0) == 0 || errno == EPERM);
}

static int cmp_u64(const void *a, const void *b)
{
    u64 x = *(const u64 *)a, y = *(const u64 *)b;
    return x < y ? -1 : x > y;
}

// Other present users, sorted by id (so GetFriendCount and GetFriendByIndex agree).
static int list_friends(u64 *out, int cap)
{
    char p[PATH_MAX];
    snprintf(p, sizeof p, "%s/users", S.dir);
    DIR *d = opendir(p);
    if (!d) return 0;
    int n = 0;
    User u;
    for (struct dirent *e; n < cap && (e = readdir(d));) {
        u64 id;
        if (parse_id(e->d_name, &id) && id != S.id && load_user(id, &u)) out[n++] = id;
    }
    closedir(d);
    qsort(out, (size_t)n, sizeof *out, cmp_u64);
    return n;
}

// ---------------------------------------------------------------- lobbies
static void esc(FILE *f, const char *s)
{
    for (; *s; s++)
        if (*s == '%' || *s == '=' || *s == '\n' || *s == '\r') fprintf(f, "%%%02X", (unsigned char)*s);
        else fputc(*s, f);
}

static void unesc(char *s)
{
    char *o = s;
    for (; *s; s++) {
        unsigned v;
        if (*s == '%' && sscanf(s + 1, "%2x", &v) == 1) { *o++ = (char)v; s += 2; }
        else *o++ = *s;
    }
    *o = 0;
}

static void free_lobby(Lobby *L)
{
    for (int i = 0; i < L->nkv; i++) { free(L->key[i]); free(L->val[i]); }
    free(L->key); free(L->val);
    L->key = L->val = NULL; L->nkv = 0;
}

static bool kv_set(Lobby *L, const char *k, const char *v)
{
    for (int i = 0; i < L->nkv; i++)
        if (!strcmp(L->key[i], k)) { char *c = strdup(v); if (!c) return false; free(L->val[i]); L->val[i] = c; return true; }
    char **nk = realloc(L->key, sizeof(char *) * (size_t)(L->nkv + 1)); if (!nk) return false; L->key = nk;
    char **nv = realloc(L->val, sizeof(char *) * (size_t)(L->nkv + 1)); if (!nv) return false; L->val = nv;
    L->key[L->nkv] = strdup(k); L->val[L->nkv] = strdup(v);
    if (!L->key[L->nkv] || !L->val[L->nkv]) { free(L->key[L->nkv]); free(L->val[L->nkv]); return false; }
    L->nkv++;
    return true;
}

static const char *kv_get(const Lobby *L, const char *k)
{
    for (int i = 0; i < L->nkv; i++)
        if (!strcmp(L->key[i], k)) return L->val[i];
    return NULL;
}

static int member_index(const Lobby *L, u64 id)
{
    for (int i = 0; i < L->n; i++)
        if (L->mem[i] == id) return i;
    return -1;
}

// Reads a lobby; members whose user is absent are dropped. False if missing or empty.
static bool load_lobby(u64 id, Lobby *L)
{
    memset(L, 0, sizeof *L);
    L->id = id;
    char p[PATH_MAX], *s = id ? slurp(fpath(p, "lobbies", id)) : NULL, *save = NULL;
    if (!s) return false;
    for (char *l = strtok_r(s, "\n", &save); l; l = strtok_r(NULL, "\n", &save)) {
        if (!strncmp(l, "kv ", 3)) {
            char *k = l + 3, *eq = strchr(k, '=');
            if (!eq) continue;
            *eq = 0; unesc(k); unesc(eq + 1);
            kv_set(L, k, eq + 1);
        } else if (!strncmp(l, "members=", 8)) {
            for (char *m = l + 8; *m && L->n < MAX_MEMBERS;) {
                char *end;
                u64 v = strtoull(m, &end, 10);
                if (end == m) break;
                if (v) L->mem[L->n++] = v;
                m = *end == ',' ? end + 1 : end;
            }
        } else if (!strncmp(l, "owner=", 6)) L->owner = strtoull(l + 6, NULL, 10);
        else if (!strncmp(l, "type=", 5)) L->type = atoi(l + 5);
        else if (!strncmp(l, "max=", 4)) L->max = atoi(l + 4);
        else if (!strncmp(l, "joinable=", 9)) L->joinable = atoi(l + 9);
    }
    if (L->max <= 0 || L->max > MAX_MEMBERS) L->max = MAX_MEMBERS;
    free(s);
    int k = 0;
    User u;
    for (int i = 0; i < L->n; i++)
        if (load_user(L->mem[i], &u)) L->mem[k++] = L->mem[i];
    L->n = k;
    if (member_index(L, L->owner) < 0) L->owner = L->n ? L->mem[0] : 0;
    return L->n > 0;
}

// Writes the lobby (an empty one is deleted). Call under lock().
static bool save_lobby(const Lobby *L)
{
    char p[PATH_MAX];
    fpath(p, "lobbies", L->id);
    if (L->n == 0) return unlink(p) == 0 || errno == ENOENT;
    char *buf = NULL;
    size_t len = 0;
    FILE *f = open_memstream(&buf, &len);
    if (!f) return false;
    fprintf(f, "owner=%llu\ntype=%d\nmax=%d\njoinable=%d\nmembers=", L->owner, L->type, L->max, L->joinable);
    for (int i = 0; i < L->n; i++) fprintf(f, "%s%llu", i ? "," : "", L->mem[i]);
    fputc('\n', f);
    for (int i = 0; i < L->nkv; i++) { fputs("kv ", f); esc(f, L->key[i]); fputc('=', f); esc(f, L->val[i]); fputc('\n', f); }
    fclose(f);
    bool ok = put_file(p, buf, len);
    free(buf);
    return ok;
}

static u64 new_lobby_id(void) // under lock()
{
    char p[PATH_MAX], buf[32];
    snprintf(p, sizeof p, "%s/lobby_counter", S.dir);
    char *s = slurp(p);
    u64 c = s ? strtoull(s, NULL, 10) : 0, id;
    free(s);
    struct stat st;
    do { c = (c + 1) & 0xFFFFFFFFFFFFULL; if (!c) c = 1; id = LOBBY_ID_BASE | c; } while (stat(fpath(p, "lobbies", id), &st) == 0);
    snprintf(p, sizeof p, "%s/lobby_counter", S.dir);
    int n = snprintf(buf, sizeof buf, "%llu\n", c);
    put_file(p, buf, (size_t)n);
    return id;
}

// ---------------------------------------------------------------- datagrams
static void drain(void);

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

// Sends one datagram to user `to`; a full receiver is retried (not dropped) for a while.
static bool send_dgram(u64 to, int kind, int arg, const void *p, size_t n)
{
    if (S.sock < 0 || n > MAX_FRAME) return false;
    struct sockaddr_un a = { .sun_family = AF_UNIX };
    if ((size_t)snprintf(a.sun_path, sizeof a.sun_path, "%s/sock/%llu", S.dir, to) >= sizeof a.sun_path) return false;
    DgramHeader h = { .kind = (uint8_t)kind, .arg = arg, .from = S.id };
    struct iovec iov[2] = { { &h, sizeof h }, { (void *)p, n } };
    struct msghdr m = { .msg_name = &a, .msg_namelen = sizeof a, .msg_iov = iov, .msg_iovlen = n ? 2 : 1 };
    long long deadline = 0;
    for (;;) {
        if (sendmsg(S.sock, &m, MSG_NOSIGNAL) >= 0) return true;
        if (errno == EINTR) continue;
        if (errno != EAGAIN && errno != EWOULDBLOCK && errno != ENOBUFS) return false;
        if (!deadline) deadline = now_ms() + SEND_RETRY_MS;
        else if (now_ms() > deadline) return false;
        drain(); // keep our own socket moving so two senders cannot block each other
        usleep(200);
    }
}

// Delivers a callback to a user: queued here for ourselves, sent as an event datagram otherwise.
static bool event_to(u64 to, int cb, const void *p, uint32_t n)
{
    if (to == S.id) { post(cb, p, n); return true; }
    return send_dgram(to, DG_EVENT, cb, p, n);
}

static void drain(void)
{
    static uint8_t buf[sizeof(DgramHeader) + MAX_FRAME];
    for (;;) {
        ssize_t r = recv(S.sock, buf, sizeof buf, 0);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0) return;
        if ((size_t)r < sizeof(DgramHeader)) continue;
        DgramHeader h;
        memcpy(&h, buf, sizeof h);
        uint32_t n = (uint32_t)((size_t)r - sizeof h);
        if (h.kind == DG_EVENT) {
            post(h.arg, buf + sizeof h, n);
        } else if (h.kind == DG_P2P) {
            q_push(&g_frames, node_new(h.arg, h.from, buf + sizeof h, n));
            Peer *pe = peer(h.from, true);
            if (!pe->accepted && !pe->sent && !pe->requested) {
                pe->requested = true;
                post(CB_P2P_REQUEST, &h.from, sizeof h.from);
            }
        }
    }
}

// ---------------------------------------------------------------- start-up and accessors
bool SteamAPI_Init(void);
void SteamAPI_Shutdown(void);
static void leave_lobby(u64 id, uint32_t how);

static void on_exit_cleanup(void) { SteamAPI_Shutdown(); }

bool SteamAPI_Init(void)
{
    if (S.inited) return true;
    const char *e;
    S.pid = getpid();
    if (!parse_id(getenv("STEAM_STANDIN_ID"), &S.id)) S.id = 76561198000000000ULL + (u64)S.pid;
    if ((e = getenv("STEAM_STANDIN_NAME")) && *e) snprintf(S.name, sizeof S.name, "%s", e);
    else snprintf(S.name, sizeof S.name, "Player%d", S.pid);
    for (char *c = S.name; *c; c++) if (*c == '\n' || *c == '\r') *c = ' ';
    if ((size_t)snprintf(S.dir, sizeof S.dir, "%s", (e = getenv("STEAM_STANDIN_DIR")) && *e ? e : "/tmp/steam-standin") >= sizeof S.dir) {
        fprintf(stderr, "[steam stand-in] STEAM_STANDIN_DIR is too long\n");
        return false;
    }
    for (size_t l = strlen(S.dir); l > 1 && S.dir[l - 1] == '/'; l--) S.dir[l - 1] = 0;

    char p[PATH_MAX];
    const char *subs[] = { "users", "lobbies", "sock" };
    for (int i = 0; i < 3; i++) { snprintf(p, sizeof p, "%s/%s", S.dir, subs[i]); mkdir_p(p); }
    snprintf(p, sizeof p, "%s/lock", S.dir);
    S.lockfd = open(p, O_RDWR | O_CREAT | O_CLOEXEC, 0666);

    struct sockaddr_un a = { .sun_family = AF_UNIX };
    if (S.lockfd < 0 || (size_t)snprintf(a.sun_path, sizeof a.sun_path, "%s/sock/%llu", S.dir, S.id) >= sizeof a.sun_path) {
        fprintf(stderr, "[steam stand-in] cannot use folder %s (missing, or too long for a socket path)\n", S.dir);
        if (S.lockfd >= 0) close(S.lockfd);
        S.lockfd = -1;
        return false;
    }
    S.sock = socket(AF_UNIX, SOCK_DGRAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
    unlink(a.sun_path);
    if (S.sock < 0 || bind(S.sock, (struct sockaddr *)&a, sizeof a) != 0) {
        fprintf(stderr, "[steam stand-in] cannot bind %s: %s\n", a.sun_path, strerror(errno));
        if (S.sock >= 0) close(S.sock);
        close(S.lockfd);
        S.sock = S.lockfd = -1;
        return false;
    }
    int size = 4 << 20;
    const int opts[2][2] = { { SO_RCVBUFFORCE, SO_RCVBUF }, { SO_SNDBUFFORCE, SO_SNDBUF } };
    for (int i = 0; i < 2; i++)
        if (setsockopt(S.sock, SOL_SOCKET, opts[i][0], &size, sizeof size) != 0)
            setsockopt(S.sock, SOL_SOCKET, opts[i][1], &size, sizeof size);

    S.inited = true;
    S.lobby = 0;
    write_presence();
    if (!S.atexit_set) { atexit(on_exit_cleanup); S.atexit_set = true; }
    return true;
}

// Leaves every lobby this user is in (members get "disconnected"), then removes presence and socket.
void SteamAPI_Shutdown(void)
{
    if (!S.inited) return;
    char p[PATH_MAX];
    snprintf(p, sizeof p, "%s/lobbies", S.dir);
    DIR *d = opendir(p);
    u64 ids[64];
    int n = 0;
    for (struct dirent *e; d && n < 64 && (e = readdir(d));)
        if (parse_id(e->d_name, &ids[n])) n++;
    if (d) closedir(d);
    for (int i = 0; i < n; i++) leave_lobby(ids[i], 0x4);

    unlink(fpath(p, "users", S.id));
    close(S.sock);
    unlink(fpath(p, "sock", S.id));
    close(S.lockfd);
    S.sock = S.lockfd = -1;
    S.inited = false;
    S.lobby = 0;
    free(g_current); g_current = NULL;
    q_free(&g_callbacks); q_free(&g_results); q_free(&g_frames);
    g_npeers = 0;
}

static void *iface(void) { return S.inited ? &g_iface : NULL; }
void *SteamAPI_SteamUser_v023(void) { return iface(); }
void *SteamAPI_SteamFriends_v017(void) { return iface(); }
void *SteamAPI_SteamMatchmaking_v009(void) { return iface(); }
void *SteamAPI_SteamNetworking_v006(void) { return iface(); }
int32_t SteamAPI_GetHSteamPipe(void) { return S.inited ? 1 : 0; }
int32_t SteamAPI_GetHSteamUser(void) { return S.inited ? 1 : 0; }
bool SteamAPI_IsSteamRunning(void) { return true; }
void SteamAPI_ManualDispatch_Init(void) {}

// ---------------------------------------------------------------- manual dispatch
void SteamAPI_ManualDispatch_RunFrame(int32_t pipe)
{
    (void)pipe;
    if (S.inited) drain();
}

bool SteamAPI_ManualDispatch_GetNextCallback(int32_t pipe, CallbackMsg_t *msg)
{
    (void)pipe;
    if (!S.inited || !msg) return false;
    pthread_mutex_lock(&g_mu);
    free(g_current); // the caller should have freed it already
    g_current = g_callbacks;
    if (g_current) g_callbacks = g_current->next;
    pthread_mutex_unlock(&g_mu);
    if (!g_current) return false;
    *msg = (CallbackMsg_t){ 1, g_current->arg, g_current->data, (int32_t)g_current->size };
    return true;
}

void SteamAPI_ManualDispatch_FreeLastCallback(int32_t pipe)
{
    (void)pipe;
    free(g_current);
    g_current = NULL;
}

bool SteamAPI_ManualDispatch_GetAPICallResult(int32_t pipe, u64 call, void *out, int32_t cub, int32_t expected, bool *failed)
{
    (void)pipe;
    bool ok = false;
    pthread_mutex_lock(&g_mu);
    for (Node **q = &g_results; *q; q = &(*q)->next) {
        Node *x = *q;
        if (x->key != call) continue;
        if (x->arg == expected && cub >= 0 && (uint32_t)cub >= x->size && out) {
            memcpy(out, x->data, x->size);
            *q = x->next;
            free(x);
            ok = true;
        }
        break;
    }
    pthread_mutex_unlock(&g_mu);
    if (failed) *failed = !ok;
    return ok;
}

// ---------------------------------------------------------------- user and friends
u64 SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return S.inited ? S.id : 0; }

const char *SteamAPI_ISteamFriends_GetPersonaName(void *self) { (void)self; return S.name; }

const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, u64 id)
{
    (void)self;
    static __thread User u;
    load_user(id, &u);
    return u.name[0] ? u.name : "Unknown";
}

int32_t SteamAPI_ISteamFriends_GetFriendCount(void *self, int32_t flags)
{
    (void)self; (void)flags;
    u64 ids[256];
    return S.inited ? list_friends(ids, 256) : 0;
}

u64 SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int32_t index, int32_t flags)
{
    (void)self; (void)flags;
    u64 ids[256];
    int n = S.inited ? list_friends(ids, 256) : 0;
    return index >= 0 && index < n ? ids[index] : 0;
}

bool SteamAPI_ISteamFriends_GetFriendGamePlayed(void *self, u64 id, FriendGameInfo_t *info)
{
    (void)self;
    User u;
    if (info) memset(info, 0, sizeof *info);
    if (!S.inited || !info || !load_user(id, &u)) return false;
    info->m_gameID = GAME_ID;
    info->m_steamIDLobby = u.lobby;
    return true;
}

// Every present friend gets GameLobbyJoinRequested_t, as if each accepted the invite.
void SteamAPI_ISteamFriends_ActivateGameOverlayInviteDialog(void *self, u64 lobby)
{
    (void)self;
    if (!S.inited || !lobby) return;
    u64 ids[256];
    int n = list_friends(ids, 256);
    GameLobbyJoinRequested_t ev = { lobby, S.id };
    for (int i = 0; i < n; i++) event_to(ids[i], CB_JOIN_REQUESTED, &ev, sizeof ev);
}

// ---------------------------------------------------------------- matchmaking
u64 SteamAPI_ISteamMatchmaking_CreateLobby(void *self, int32_t type, int32_t maxMembers)
{
    (void)self;
    if (!S.inited) return 0;
    Lobby L;
    memset(&L, 0, sizeof L);
    lock();
    L.id = new_lobby_id();
    L.owner = S.id; L.type = type; L.joinable = 1; L.n = 1; L.mem[0] = S.id;
    L.max = maxMembers > 0 && maxMembers < MAX_MEMBERS ? maxMembers : MAX_MEMBERS;
    bool ok = save_lobby(&L);
    unlock();
    if (ok) set_my_lobby(L.id);
    LobbyCreated_t res = { ok ? 1 : 2, ok ? L.id : 0 };
    return call_result(CB_LOBBY_CREATED, &res, sizeof res);
}

u64 SteamAPI_ISteamMatchmaking_JoinLobby(void *self, u64 lobby)
{
    (void)self;
    if (!S.inited) return 0;
    Lobby L;
    uint32_t response = 1;
    bool added = false;
    lock();
    if (!load_lobby(lobby, &L)) response = 2;                // doesn't exist
    else if (member_index(&L, S.id) >= 0) response = 1;      // already in it
    else if (!L.joinable) response = 3;                      // not allowed
    else if (L.n >= L.max) response = 4;                     // full
    else { L.mem[L.n++] = S.id; added = save_lobby(&L); if (!added) response = 5; }
    unlock();
    if (response == 1) set_my_lobby(lobby);
    LobbyChatUpdate_t ev = { lobby, S.id, S.id, 0x1 };
    for (int i = 0; added && i < L.n; i++)
        if (L.mem[i] != S.id) event_to(L.mem[i], CB_LOBBY_CHAT, &ev, sizeof ev);
    free_lobby(&L);
    LobbyEnter_t res = { lobby, 0, false, response };
    return call_result(CB_LOBBY_ENTER, &res, sizeof res);
}

// Removes this user; ownership passes to the next member; an empty lobby is deleted.
static void leave_lobby(u64 id, uint32_t how)
{
    Lobby L;
    bool was = false;
    lock();
    int i = load_lobby(id, &L) ? member_index(&L, S.id) : -1;
    if (i >= 0) {
        memmove(&L.mem[i], &L.mem[i + 1], sizeof(u64) * (size_t)(L.n - i - 1));
        L.n--;
        if (L.owner == S.id) L.owner = L.n ? L.mem[0] : 0;
        save_lobby(&L);
        was = true;
    }
    unlock();
    if (S.lobby == id) set_my_lobby(0);
    LobbyChatUpdate_t ev = { id, S.id, S.id, how };
    for (int k = 0; was && k < L.n; k++) event_to(L.mem[k], CB_LOBBY_CHAT, &ev, sizeof ev);
    free_lobby(&L);
}

void SteamAPI_ISteamMatchmaking_LeaveLobby(void *self, u64 lobby)
{
    (void)self;
    if (S.inited) leave_lobby(lobby, 0x2);
}

bool SteamAPI_ISteamMatchmaking_InviteUserToLobby(void *self, u64 lobby, u64 invitee)
{
    (void)self;
    GameLobbyJoinRequested_t ev = { lobby, S.id };
    return S.inited && lobby && invitee && event_to(invitee, CB_JOIN_REQUESTED, &ev, sizeof ev);
}

int32_t SteamAPI_ISteamMatchmaking_GetNumLobbyMembers(void *self, u64 lobby)
{
    (void)self;
    Lobby L;
    int n = S.inited && load_lobby(lobby, &L) ? L.n : 0;
    free_lobby(&L);
    return n;
}

u64 SteamAPI_ISteamMatchmaking_GetLobbyMemberByIndex(void *self, u64 lobby, int32_t index)
{
    (void)self;
    Lobby L;
    u64 id = S.inited && load_lobby(lobby, &L) && index >= 0 && index < L.n ? L.mem[index] : 0;
    free_lobby(&L);
    return id;
}

u64 SteamAPI_ISteamMatchmaking_GetLobbyOwner(void *self, u64 lobby)
{
    (void)self;
    Lobby L;
    u64 id = S.inited && load_lobby(lobby, &L) ? L.owner : 0;
    free_lobby(&L);
    return id;
}

// Owner only; every member (this user included) gets LobbyDataUpdate_t.
bool SteamAPI_ISteamMatchmaking_SetLobbyData(void *self, u64 lobby, const char *key, const char *value)
{
    (void)self;
    if (!S.inited || !key || !*key || strlen(key) > MAX_KEY || (value && strlen(value) > MAX_VALUE)) return false;
    Lobby L;
    lock();
    bool ok = load_lobby(lobby, &L) && L.owner == S.id && kv_set(&L, key, value ? value : "") && save_lobby(&L);
    unlock();
    LobbyDataUpdate_t ev = { lobby, lobby, 1 };
    for (int i = 0; ok && i < L.n; i++) event_to(L.mem[i], CB_LOBBY_DATA, &ev, sizeof ev);
    free_lobby(&L);
    return ok;
}

// Returns a buffer that stays valid until the next call on this thread ("" when absent).
const char *SteamAPI_ISteamMatchmaking_GetLobbyData(void *self, u64 lobby, const char *key)
{
    (void)self;
    static __thread char buf[MAX_VALUE + 1];
    Lobby L;
    const char *v = S.inited && key && load_lobby(lobby, &L) ? kv_get(&L, key) : NULL;
    snprintf(buf, sizeof buf, "%s", v ? v : "");
    free_lobby(&L);
    return buf;
}

bool SteamAPI_ISteamMatchmaking_SetLobbyJoinable(void *self, u64 lobby, bool joinable)
{
    (void)self;
    if (!S.inited) return false;
    Lobby L;
    lock();
    bool ok = load_lobby(lobby, &L) && L.owner == S.id;
    if (ok) { L.joinable = joinable ? 1 : 0; ok = save_lobby(&L); }
    unlock();
    free_lobby(&L);
    return ok;
}

bool SteamAPI_ISteamMatchmaking_RequestLobbyData(void *self, u64 lobby) { (void)self; return S.inited && lobby; }

// ---------------------------------------------------------------- P2P networking
bool SteamAPI_ISteamNetworking_SendP2PPacket(void *self, u64 remote, const void *data, uint32_t size, int32_t type, int32_t channel)
{
    (void)self; (void)type;
    if (!S.inited || !remote || (!data && size)) return false;
    if (!send_dgram(remote, DG_P2P, channel, data, size)) return false;
    peer(remote, true)->sent = true;
    return true;
}

// Next frame on the channel from a peer whose session is open (accepted, or this side sent to it).
static Node **next_frame(int32_t channel)
{
    for (Node **q = &g_frames; *q; q = &(*q)->next) {
        Peer *pe = peer((*q)->key, false);
        if ((*q)->arg == channel && pe && (pe->accepted || pe->sent)) return q;
    }
    return NULL;
}

bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(void *self, uint32_t *size, int32_t channel)
{
    (void)self;
    pthread_mutex_lock(&g_mu);
    Node **q = S.inited ? next_frame(channel) : NULL;
    if (size) *size = q ? (*q)->size : 0;
    pthread_mutex_unlock(&g_mu);
    return q != NULL;
}

// Pops the next frame; a frame larger than the buffer is cut to fit (and still popped).
bool SteamAPI_ISteamNetworking_ReadP2PPacket(void *self, void *dest, uint32_t cap, uint32_t *size, u64 *remote, int32_t channel)
{
    (void)self;
    pthread_mutex_lock(&g_mu);
    Node **q = S.inited && (dest || !cap) ? next_frame(channel) : NULL, *x = q ? *q : NULL;
    if (q) *q = x->next;
    pthread_mutex_unlock(&g_mu);
    uint32_t n = x ? (x->size < cap ? x->size : cap) : 0;
    if (n) memcpy(dest, x->data, n);
    if (size) *size = n;
    if (remote) *remote = x ? x->key : 0;
    free(x);
    return x != NULL;
}

bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(void *self, u64 remote)
{
    (void)self;
    if (!S.inited || !remote) return false;
    peer(remote, true)->accepted = true;
    return true;
}

bool SteamAPI_ISteamNetworking_CloseP2PSessionWithUser(void *self, u64 remote)
{
    (void)self;
    if (!S.inited) return false;
    Peer *pe = peer(remote, false);
    if (pe) pe->accepted = pe->sent = pe->requested = false;
    pthread_mutex_lock(&g_mu);
    for (Node **q = &g_frames; *q;) {
        Node *x = *q;
        if (x->key == remote) { *q = x->next; free(x); }
        else q = &x->next;
    }
    pthread_mutex_unlock(&g_mu);
    return true;
}

bool SteamAPI_ISteamNetworking_AllowP2PPacketRelay(void *self, bool allow) { (void)self; (void)allow; return true; }
