/*
 * Stand-in for shell32.dll: reading the file list of a drop. A drop handle points at a DROPFILES
 * block (offset of the file list at 0, the wide flag at 16, then NUL-separated names ending in an
 * empty one), allocated with malloc as Marshal.AllocHGlobal does under Mono. X11 has no window
 * registration for drops, so DragAcceptFiles does nothing.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static uint16_t ch(const uint8_t *p, int wide, size_t i) { return wide ? ((const uint16_t *)p)[i] : p[i]; }

/* 0xFFFFFFFF gives the number of names; otherwise name `index` is copied (at most size - 1
 * characters plus a NUL) and the number of characters copied returned, or its length when buf is NULL. */
uint32_t DragQueryFileW(void *drop, uint32_t index, uint16_t *buf, int size) {
	if (!drop) return 0;
	const uint8_t *p = (const uint8_t *)drop + *(uint32_t *)drop;
	int wide = *(int32_t *)((uint8_t *)drop + 16) != 0;
	size_t i = 0;
	uint32_t k = 0;
	for (; ch(p, wide, i); k++) {
		size_t n = 0;
		while (ch(p, wide, i + n)) n++;
		if (k == index) {
			if (!buf) return n;
			if (size <= 0) return 0;
			if (n > (size_t)size - 1) n = size - 1;
			for (size_t j = 0; j < n; j++) buf[j] = ch(p, wide, i + j);
			buf[n] = 0;
			return n;
		}
		i += n + 1;
	}
	return index == 0xFFFFFFFFu ? k : 0;
}

void DragFinish(void *drop) { free(drop); }

void DragAcceptFiles(intptr_t h, int accept) { (void)h; (void)accept; }
