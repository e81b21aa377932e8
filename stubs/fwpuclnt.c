/*
 * Stand-in for fwpuclnt.dll, the Windows Filtering Platform (WFP) management API. It is only a
 * store: it keeps sublayers and filters and hands them back, and it filters no traffic at all.
 * The store is a text file, $WFP_STORE (read at every call) or else $HOME/.wfp-store, so blocks
 * outlive the process: outside a transaction every call rereads it and every change rewrites it.
 * Lines: "N next-id", "S key flags weight name desc", "F id layer sublayer flags weight-type
 * weight action name desc count" and per condition "key match type value blob"; GUIDs, strings
 * (UTF-16) and blobs are written as "x" + hex bytes, an absent one as "-". Changes need euid 0.
 * Structure offsets are those of the 64-bit FWPM_* structures.
 */
#include <errno.h>
#include <inttypes.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <wctype.h>
#include "wide.h"

#define ACCESS_DENIED 5u
#define FILE_NOT_FOUND 2u
#define E_FILTER_NOT_FOUND 0x80320003u
#define E_SUBLAYER_NOT_FOUND 0x80320007u
#define E_ALREADY_EXISTS 0x80320009u
#define E_TXN_IN_PROGRESS 0x8032000Bu
#define E_NO_TXN_IN_PROGRESS 0x8032000Du
#define AL(n) (((size_t)(n) + 7) & ~(size_t)7)
#define U32(p, o) (*(uint32_t *)((char *)(p) + (o)))
#define U64(p, o) (*(uint64_t *)((char *)(p) + (o)))
#define PTR(p, o) (*(void **)((char *)(p) + (o)))

typedef struct { uint8_t *p; uint32_t n; } Buf;   /* p NULL: absent */
typedef struct { uint8_t key[16]; uint32_t match, type; uint64_t val; Buf blob; } Cond;
typedef struct { uint8_t key[16]; Buf name, desc; uint32_t flags; uint16_t weight; } Sub;
typedef struct {
	uint64_t id, weight; uint8_t layer[16], sub[16]; Buf name, desc;
	uint32_t flags, wtype, action, ncond; Cond *c;
} Filt;

static Sub *subs; static int nsub;
static Filt *flts; static int nflt;
static uint64_t next_id = 1;
static int tx;   /* inside a transaction: the state in memory is the truth until commit or abort */
static uintptr_t engines;

static const char *store(void) {
	static char b[PATH_MAX];
	const char *e = getenv("WFP_STORE"), *h = getenv("HOME");
	if (e && *e) return e;
	snprintf(b, sizeof b, "%s/.wfp-store", h ? h : ".");
	return b;
}

static Buf copy(const void *p, uint32_t n) {
	Buf b = { NULL, n };
	if (p) { b.p = malloc(n ? n : 1); memcpy(b.p, p, n); }
	return b;
}
static Buf wstr(const uint16_t *s) {   /* UTF-16 string without its NUL */
	uint32_t n = 0;
	if (s) while (s[n]) n++;
	return copy(s, n * 2);
}
static void free_sub(Sub *x) { free(x->name.p); free(x->desc.p); }
static void free_filt(Filt *x) {
	for (uint32_t j = 0; j < x->ncond; j++) free(x->c[j].blob.p);
	free(x->c); free(x->name.p); free(x->desc.p);
}
static void clear(void) {
	for (int i = 0; i < nsub; i++) free_sub(&subs[i]);
	for (int i = 0; i < nflt; i++) free_filt(&flts[i]);
	free(subs); free(flts); subs = NULL; flts = NULL; nsub = nflt = 0; next_id = 1;
}

/* ---- file ---- */
static void wr(FILE *f, const uint8_t *p, uint32_t n) {
	if (!p) { fputs(" -", f); return; }
	fputs(" x", f);
	for (uint32_t i = 0; i < n; i++) fprintf(f, "%02x", p[i]);
}
static Buf rd(FILE *f) {
	char *t = NULL; Buf b = { NULL, 0 };
	if (fscanf(f, "%ms", &t) == 1 && t[0] == 'x') {
		b.n = (uint32_t)(strlen(t) - 1) / 2;
		b.p = malloc(b.n ? b.n : 1);
		for (uint32_t i = 0; i < b.n; i++) sscanf(t + 1 + 2 * i, "%2hhx", &b.p[i]);
	}
	free(t);
	return b;
}
static void rdkey(FILE *f, uint8_t *key) {
	Buf b = rd(f);
	memset(key, 0, 16);
	if (b.p) memcpy(key, b.p, b.n < 16 ? b.n : 16);
	free(b.p);
}

static void load(void) {
	char k[2];
	if (tx) return;
	clear();
	FILE *f = fopen(store(), "r");
	if (!f) return;
	while (fscanf(f, " %1s", k) == 1) {
		if (k[0] == 'N') { if (fscanf(f, "%" SCNu64, &next_id) != 1) break; }
		else if (k[0] == 'S') {
			Sub s = { 0 };
			rdkey(f, s.key);
			if (fscanf(f, "%u %hu", &s.flags, &s.weight) != 2) break;
			s.name = rd(f); s.desc = rd(f);
			subs = realloc(subs, (nsub + 1) * sizeof *subs); subs[nsub++] = s;
		} else if (k[0] == 'F') {
			Filt x = { 0 };
			if (fscanf(f, "%" SCNu64, &x.id) != 1) break;
			rdkey(f, x.layer); rdkey(f, x.sub);
			if (fscanf(f, "%u %u %" SCNu64 " %u", &x.flags, &x.wtype, &x.weight, &x.action) != 4) break;
			x.name = rd(f); x.desc = rd(f);
			if (fscanf(f, "%u", &x.ncond) != 1 || x.ncond > 1000) break;
			x.c = calloc(x.ncond + 1, sizeof *x.c);
			for (uint32_t j = 0; j < x.ncond; j++) {
				rdkey(f, x.c[j].key);
				if (fscanf(f, "%u %u %" SCNu64, &x.c[j].match, &x.c[j].type, &x.c[j].val) != 3) break;
				x.c[j].blob = rd(f);
			}
			flts = realloc(flts, (nflt + 1) * sizeof *flts); flts[nflt++] = x;
		} else break;
	}
	fclose(f);
}

static uint32_t save(void) {   /* written to a temporary file, then renamed over the store */
	char tmp[PATH_MAX + 32];
	if (tx) return 0;
	snprintf(tmp, sizeof tmp, "%s.%d.tmp", store(), (int)getpid());
	FILE *f = fopen(tmp, "w");
	if (!f) return errno == EACCES ? ACCESS_DENIED : 29;   /* ERROR_WRITE_FAULT */
	fprintf(f, "N %" PRIu64 "\n", next_id);
	for (int i = 0; i < nsub; i++) {
		Sub *s = &subs[i];
		fputs("S", f); wr(f, s->key, 16);
		fprintf(f, " %u %u", s->flags, s->weight);
		wr(f, s->name.p, s->name.n); wr(f, s->desc.p, s->desc.n); fputs("\n", f);
	}
	for (int i = 0; i < nflt; i++) {
		Filt *x = &flts[i];
		fprintf(f, "F %" PRIu64, x->id); wr(f, x->layer, 16); wr(f, x->sub, 16);
		fprintf(f, " %u %u %" PRIu64 " %u", x->flags, x->wtype, x->weight, x->action);
		wr(f, x->name.p, x->name.n); wr(f, x->desc.p, x->desc.n);
		fprintf(f, " %u", x->ncond);
		for (uint32_t j = 0; j < x->ncond; j++) {
			Cond *c = &x->c[j];
			wr(f, c->key, 16);
			fprintf(f, " %u %u %" PRIu64, c->match, c->type, c->val);
			wr(f, c->blob.p, c->blob.n);
		}
		fputs("\n", f);
	}
	if (fclose(f) != 0 || rename(tmp, store()) != 0) { remove(tmp); return 29; }
	return 0;
}

static int find_sub(const void *key) {
	for (int i = 0; i < nsub; i++) if (!memcmp(subs[i].key, key, 16)) return i;
	return -1;
}

/* ---- handing memory out: one malloc block per result, freed by FwpmFreeMemory0 ---- */
static size_t ssize(Buf b) { return b.p ? AL(b.n + 2) : 0; }
static void *put(char **cur, Buf b) {   /* string copy with a UTF-16 NUL after it */
	if (!b.p) return NULL;
	char *p = *cur;
	memcpy(p, b.p, b.n); p[b.n] = p[b.n + 1] = 0;
	*cur += AL(b.n + 2);
	return p;
}
static size_t fsize(Filt *x) {
	size_t n = 200 + ssize(x->name) + ssize(x->desc) + AL(x->ncond * 40);
	for (uint32_t j = 0; j < x->ncond; j++) if (x->c[j].type == 12) n += 16 + AL(x->c[j].blob.n);
	return n;
}
static void *fout(Filt *x, char **cur) {   /* FWPM_FILTER0 */
	char *f = *cur, *cs;
	*cur += 200;
	PTR(f, 16) = put(cur, x->name); PTR(f, 24) = put(cur, x->desc);
	U32(f, 32) = x->flags;
	memcpy(f + 64, x->layer, 16); memcpy(f + 80, x->sub, 16);
	U32(f, 96) = x->wtype; U64(f, 104) = x->weight;
	U32(f, 112) = x->ncond; U32(f, 128) = x->action; U64(f, 176) = x->id;
	cs = *cur; *cur += AL(x->ncond * 40);
	PTR(f, 120) = x->ncond ? cs : NULL;
	for (uint32_t j = 0; j < x->ncond; j++) {   /* FWPM_FILTER_CONDITION0 */
		char *c = cs + 40 * j;
		memcpy(c, x->c[j].key, 16);
		U32(c, 16) = x->c[j].match; U32(c, 24) = x->c[j].type; U64(c, 32) = x->c[j].val;
		if (x->c[j].type == 12) {   /* FWP_BYTE_BLOB: size, then data pointer */
			char *b = *cur;
			*cur += 16 + AL(x->c[j].blob.n);
			U32(b, 0) = x->c[j].blob.n; PTR(b, 8) = b + 16;
			if (x->c[j].blob.p) memcpy(b + 16, x->c[j].blob.p, x->c[j].blob.n);
			PTR(c, 32) = b;
		}
	}
	return f;
}

void FwpmFreeMemory0(void **p) { if (p) { free(*p); *p = NULL; } }

/* ---- engine and transactions ---- */
uint32_t FwpmEngineOpen0(void *server, uint32_t authn, void *id, void *session, uintptr_t *engine) {
	(void)server; (void)authn; (void)id; (void)session;
	*engine = ++engines;
	return 0;
}
uint32_t FwpmEngineClose0(uintptr_t engine) { (void)engine; tx = 0; return 0; }   /* drops an open transaction */

uint32_t FwpmTransactionBegin0(uintptr_t engine, uint32_t flags) {
	(void)engine; (void)flags;
	if (tx) return E_TXN_IN_PROGRESS;
	load(); tx = 1;
	return 0;
}
uint32_t FwpmTransactionCommit0(uintptr_t engine) {
	(void)engine;
	if (!tx) return E_NO_TXN_IN_PROGRESS;
	tx = 0;
	return save();
}
uint32_t FwpmTransactionAbort0(uintptr_t engine) {   /* ids handed out inside stay used */
	(void)engine;
	if (!tx) return E_NO_TXN_IN_PROGRESS;
	uint64_t n = next_id;
	tx = 0; load();
	if (next_id < n) { next_id = n; save(); }
	return 0;
}

/* ---- sublayers: FWPM_SUBLAYER0 ---- */
uint32_t FwpmSubLayerAdd0(uintptr_t engine, const char *s, void *sd) {
	(void)engine; (void)sd;
	if (geteuid()) return ACCESS_DENIED;
	load();
	if (find_sub(s) >= 0) return E_ALREADY_EXISTS;
	Sub x = { .flags = U32(s, 32), .weight = *(uint16_t *)(s + 64) };
	memcpy(x.key, s, 16);
	x.name = wstr(PTR(s, 16)); x.desc = wstr(PTR(s, 24));
	subs = realloc(subs, (nsub + 1) * sizeof *subs); subs[nsub++] = x;
	return save();
}
uint32_t FwpmSubLayerGetByKey0(uintptr_t engine, const void *key, void **out) {
	(void)engine;
	*out = NULL;
	load();
	int i = find_sub(key);
	if (i < 0) return E_SUBLAYER_NOT_FOUND;
	Sub *x = &subs[i];
	char *p = calloc(1, 72 + ssize(x->name) + ssize(x->desc)), *cur = p + 72;
	memcpy(p, x->key, 16);
	PTR(p, 16) = put(&cur, x->name); PTR(p, 24) = put(&cur, x->desc);
	U32(p, 32) = x->flags; *(uint16_t *)(p + 64) = x->weight;
	*out = p;
	return 0;
}
uint32_t FwpmSubLayerDeleteByKey0(uintptr_t engine, const void *key) {
	(void)engine;
	if (geteuid()) return ACCESS_DENIED;
	load();
	int i = find_sub(key);
	if (i < 0) return E_SUBLAYER_NOT_FOUND;
	free_sub(&subs[i]);
	memmove(&subs[i], &subs[i + 1], (nsub - i - 1) * sizeof *subs); nsub--;
	return save();
}

/* ---- app id: FWP_BYTE_BLOB of the full path, lower-cased, UTF-16 with its NUL ---- */
uint32_t FwpmGetAppIdFromFileName0(const uint16_t *name, void **out) {
	*out = NULL;
	if (!name) return FILE_NOT_FOUND;
	char *u8 = u16to8(name), *full = u8 ? realpath(u8, NULL) : NULL;
	free(u8);
	if (!full) return FILE_NOT_FOUND;
	size_t n = strlen(full), k = u8to16((unsigned char *)full, n, NULL, 0);
	char *b = calloc(1, 16 + (k + 1) * 2);
	uint16_t *w = (uint16_t *)(b + 16);
	u8to16((unsigned char *)full, n, w, k);
	for (size_t i = 0; i < k; i++) w[i] = (uint16_t)towlower(w[i]);
	free(full);
	U32(b, 0) = (uint32_t)(k + 1) * 2; PTR(b, 8) = w;
	*out = b;
	return 0;
}

/* ---- filters: FWPM_FILTER0 ---- */
uint32_t FwpmFilterAdd0(uintptr_t engine, const char *f, void *sd, uint64_t *id) {
	(void)engine; (void)sd;
	if (geteuid()) return ACCESS_DENIED;
	load();
	if (find_sub(f + 80) < 0) return E_SUBLAYER_NOT_FOUND;
	Filt x = { .flags = U32(f, 32), .wtype = U32(f, 96), .weight = U64(f, 104),
		.ncond = U32(f, 112), .action = U32(f, 128) };
	const char *cs = PTR(f, 120);
	if (!cs) x.ncond = 0;
	memcpy(x.layer, f + 64, 16); memcpy(x.sub, f + 80, 16);
	x.name = wstr(PTR(f, 16)); x.desc = wstr(PTR(f, 24));
	x.c = calloc(x.ncond + 1, sizeof *x.c);
	for (uint32_t j = 0; j < x.ncond; j++) {   /* FWPM_FILTER_CONDITION0, 40 bytes each */
		const char *c = cs + 40 * j, *b;
		memcpy(x.c[j].key, c, 16);
		x.c[j].match = U32(c, 16); x.c[j].type = U32(c, 24); x.c[j].val = U64(c, 32);
		if (x.c[j].type == 12) {   /* the value points at an FWP_BYTE_BLOB; the blob is kept */
			x.c[j].val = 0;
			if ((b = PTR(c, 32))) x.c[j].blob = copy(PTR(b, 8), U32(b, 0));
		}
	}
	x.id = next_id++;
	flts = realloc(flts, (nflt + 1) * sizeof *flts); flts[nflt++] = x;
	if (id) *id = x.id;
	return save();
}
uint32_t FwpmFilterDeleteById0(uintptr_t engine, uint64_t id) {
	(void)engine;
	if (geteuid()) return ACCESS_DENIED;
	load();
	for (int i = 0; i < nflt; i++) {
		if (flts[i].id != id) continue;
		free_filt(&flts[i]);
		memmove(&flts[i], &flts[i + 1], (nflt - i - 1) * sizeof *flts); nflt--;
		return save();
	}
	return E_FILTER_NOT_FOUND;
}

/* An enum handle remembers the last id handed out; the template is ignored (every filter). */
uint32_t FwpmFilterCreateEnumHandle0(uintptr_t engine, void *tmpl, uint64_t **h) {
	(void)engine; (void)tmpl;
	*h = calloc(1, sizeof **h);
	return 0;
}
uint32_t FwpmFilterEnum0(uintptr_t engine, uint64_t *h, uint32_t want, void ***entries, uint32_t *got) {
	(void)engine;
	int first = 0, k = 0;
	size_t size;
	*entries = NULL; *got = 0;
	load();
	while (first < nflt && flts[first].id <= *h) first++;
	for (size = 0; k < (int)want && first + k < nflt; k++) size += fsize(&flts[first + k]);
	if (!k) return 0;
	void **arr = calloc(1, AL(k * sizeof(void *)) + size);
	char *cur = (char *)arr + AL(k * sizeof(void *));
	for (int i = 0; i < k; i++) arr[i] = fout(&flts[first + i], &cur);
	*h = flts[first + k - 1].id;
	*entries = arr; *got = (uint32_t)k;
	return 0;
}
uint32_t FwpmFilterDestroyEnumHandle0(uintptr_t engine, uint64_t *h) { (void)engine; free(h); return 0; }
