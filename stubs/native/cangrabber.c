/* Stand-in for cangrabber.dll (J1939 CAN grabber): a frame queue filled by cangrabber_push (the console's dm1/can commands). */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

/* The caller's DM1Message (BRARITIA.Diagnostic / POTRApp) and CANMessage, sequential layout. */
typedef struct { uint8_t ecu, count; uint32_t spn[10]; uint8_t fmi[10], oc[10], cm[10]; } DM1Message;
typedef struct { uint32_t id; uint8_t dlc; uint64_t data; } CANMessage;
typedef struct { uint32_t id; uint8_t len, data[8]; } Frame;

#define QSIZE 256
#define PGN(id) (((id) >> 8) & ((((id) >> 16) & 0xFF) < 0xF0 ? 0x3FF00 : 0x3FFFF))
static pthread_mutex_t mtx = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cond = PTHREAD_COND_INITIALIZER;
static Frame queue[QSIZE];
static int head, count, running;
static uint32_t filters[64];
static int nfilters;
/* BAM transport of a DM1, one per source address. */
static struct { uint16_t size; uint8_t next, packets; uint8_t data[1785]; } bam[256];

int InitCANGrabber(uint8_t canID, int busType)
{
	pthread_mutex_lock(&mtx);
	running = 1;
	pthread_mutex_unlock(&mtx);
	return 1;
}

/* Wakes GetData; no more reads until the next InitCANGrabber. */
int InterruptGetData(void)
{
	pthread_mutex_lock(&mtx);
	running = 0;
	pthread_cond_broadcast(&cond);
	pthread_mutex_unlock(&mtx);
	return 1;
}

int DisposeCANGrabber(void)
{
	pthread_mutex_lock(&mtx);
	nfilters = 0;
	pthread_mutex_unlock(&mtx);
	return InterruptGetData();
}

int AddRawMessageFilter(uint32_t canID)
{
	int ok = 0;
	pthread_mutex_lock(&mtx);
	if (nfilters < 64) { filters[nfilters++] = canID & 0x1FFFFFFF; ok = 1; }
	pthread_mutex_unlock(&mtx);
	return ok;
}

/* The platform stand-in's entry: one frame as it comes off the bus (29-bit id, up to 8 bytes). */
int cangrabber_push(uint32_t id, const uint8_t *data, int len)
{
	Frame f;
	f.id = id & 0x1FFFFFFF;
	f.len = len < 0 ? 0 : len > 8 ? 8 : len;
	memset(f.data, 0xFF, 8);
	memcpy(f.data, data, f.len);
	pthread_mutex_lock(&mtx);
	if (count == QSIZE) { head = (head + 1) % QSIZE; count--; }
	queue[(head + count++) % QSIZE] = f;
	pthread_cond_signal(&cond);
	pthread_mutex_unlock(&mtx);
	return 1;
}

/* DM1 payload: 2 lamp bytes, then 4 bytes a DTC (SPN 19 bits, FMI 5, OC 7, CM 1). */
static int dm1(DM1Message *m, uint8_t ecu, const uint8_t *p, int size)
{
	int i;
	memset(m, 0, sizeof *m);
	m->ecu = ecu;
	for (i = 0; i < 10 && 2 + 4 * i + 4 <= size; i++) {
		const uint8_t *d = p + 2 + 4 * i;
		m->spn[i] = d[0] | d[1] << 8 | (uint32_t)(d[2] >> 5) << 16;
		m->fmi[i] = d[2] & 0x1F;
		m->oc[i] = d[3] & 0x7F;
		m->cm[i] = d[3] >> 7;
	}
	m->count = i;
	return 1;
}

/* Blocks for the next frame: 1 = DM1 (single frame or a completed BAM), 2 = raw frame that passed
   a filter, 0 = any other frame, -1 = interrupted or not initialised. */
int GetData(DM1Message *dm1message, CANMessage *canMessage)
{
	Frame f;
	uint32_t pgn;
	uint8_t sa;
	int i, raw = 0;
	pthread_mutex_lock(&mtx);
	while (running && count == 0) pthread_cond_wait(&cond, &mtx);
	if (!running) { pthread_mutex_unlock(&mtx); return -1; }
	f = queue[head];
	head = (head + 1) % QSIZE;
	count--;
	for (i = 0; i < nfilters; i++) if (filters[i] == f.id) raw = 1;
	pthread_mutex_unlock(&mtx);
	pgn = PGN(f.id);
	sa = f.id & 0xFF;
	if (pgn == 0xFECA) return dm1(dm1message, sa, f.data, f.len);
	if (pgn == 0xEC00 && f.data[0] == 0x20 && (f.data[5] | f.data[6] << 8 | f.data[7] << 16) == 0xFECA) {
		bam[sa].size = f.data[1] | f.data[2] << 8;
		bam[sa].packets = f.data[3];
		bam[sa].next = 1;
		if (bam[sa].size > sizeof bam[sa].data) bam[sa].packets = 0;
	}
	else if (pgn == 0xEB00 && bam[sa].packets && f.data[0] == bam[sa].next) {
		memcpy(bam[sa].data + 7 * (f.data[0] - 1), f.data + 1, 7);
		if (bam[sa].next++ == bam[sa].packets) {
			bam[sa].packets = 0;
			return dm1(dm1message, sa, bam[sa].data, bam[sa].size);
		}
	}
	if (!raw) return 0;
	canMessage->id = f.id;
	canMessage->dlc = f.len;
	canMessage->data = 0;
	for (i = 0; i < f.len; i++) canMessage->data |= (uint64_t)f.data[i] << (8 * i);
	return 2;
}
