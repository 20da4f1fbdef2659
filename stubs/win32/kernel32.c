/*
 * kernel32.c - a stand-in for the Windows DLL kernel32.dll, for running this program on
 * Linux under Mono. Built as libkernel32.so and placed beside the executables; the C#
 * side declares DllImport("kernel32") with CharSet.Ansi, so strings arrive as char*.
 *
 * Only the two INI functions the program calls are here:
 *   GetPrivateProfileString  - the value of a key, or the default (NULL gives ""), cut to
 *                              size-1 chars plus NUL; returns the chars copied.
 *   WritePrivateProfileString - sets a key, creating the file and section if missing; the
 *                              value is replaced in place, a new key goes at the end of its
 *                              section.
 * Sections and keys match without regard to case; spaces around keys and values are
 * trimmed; CRLF and LF files are both read. The path is opened exactly as given.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Where a section and key are in the file (offsets into the buffer). */
struct loc {
	int sect_found, key_found;
	size_t sect_end;             /* just after the section's last non-blank line */
	size_t val_start, val_end;   /* the trimmed value */
};

static char *read_file(const char *path, size_t *len)
{
	FILE *f = fopen(path, "rb");
	char *buf = NULL;
	size_t n = 0, cap = 0, r;

	if (!f)
		return NULL;
	do {
		if (cap - n < 4096) {
			char *p = realloc(buf, cap += 65536);
			if (!p) { free(buf); fclose(f); return NULL; }
			buf = p;
		}
		r = fread(buf + n, 1, cap - n - 1, f);
		n += r;
	} while (r > 0);
	fclose(f);
	buf[n] = '\0';
	*len = n;
	return buf;
}

static void trim(const char **b, const char **e)
{
	while (*b < *e && (**b == ' ' || **b == '\t'))
		(*b)++;
	while (*e > *b && ((*e)[-1] == ' ' || (*e)[-1] == '\t'))
		(*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
	return strlen(name) == (size_t)(e - s) && strncasecmp(s, name, e - s) == 0;
}

/* Finds the first section named section and, in it, the first key named key (may be NULL). */
static void locate(const char *buf, size_t len, const char *section, const char *key, struct loc *l)
{
	size_t pos = 0;
	int in = 0;

	memset(l, 0, sizeof *l);
	while (pos < len) {
		size_t next;
		const char *b = buf + pos, *e, *eq;

		while (pos < len && buf[pos] != '\n')
			pos++;
		e = buf + pos;
		next = pos < len ? pos + 1 : pos;
		pos = next;
		if (e > b && e[-1] == '\r')
			e--;
		trim(&b, &e);
		if (b == e)
			continue;
		if (*b == '[') {
			const char *nb = b + 1, *ne = memchr(nb, ']', e - nb);
			if (in)
				break;          /* the end of the first matching section */
			if (!ne)
				ne = e;
			trim(&nb, &ne);
			if (same(nb, ne, section)) {
				in = l->sect_found = 1;
				l->sect_end = next;
			}
			continue;
		}
		if (!in)
			continue;
		l->sect_end = next;
		if (key && !l->key_found && (eq = memchr(b, '=', e - b)) != NULL) {
			const char *kb = b, *ke = eq, *vb = eq + 1, *ve = e;
			trim(&kb, &ke);
			if (same(kb, ke, key)) {
				trim(&vb, &ve);
				l->key_found = 1;
				l->val_start = vb - buf;
				l->val_end = ve - buf;
			}
		}
	}
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
	char *value, unsigned int size, const char *file)
{
	const char *src = def ? def : "";
	size_t len, n = strlen(src);
	char *buf;
	struct loc l;

	if (size == 0)
		return 0;
	buf = read_file(file, &len);
	if (buf) {
		locate(buf, len, section, key, &l);
		if (l.key_found) {
			src = buf + l.val_start;
			n = l.val_end - l.val_start;
		}
	}
	if (n > size - 1)
		n = size - 1;
	memcpy(value, src, n);
	value[n] = '\0';
	free(buf);
	return (unsigned int)n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	size_t len = 0, at;
	char *buf;
	const char *nl = "\r\n";
	struct loc l;
	FILE *f;
	int ok;

	buf = read_file(file, &len);
	if (!buf && (buf = calloc(1, 1)) == NULL)
		return 0;
	locate(buf, len, section, key, &l);

	f = fopen(file, "wb");
	if (!f) { free(buf); return 0; }
	if (l.key_found) {                     /* replace the value in place */
		fwrite(buf, 1, l.val_start, f);
		fputs(value, f);
		fputs(buf + l.val_end, f);
	} else {                                      /* add the key, and the section if new */
		at = l.sect_found ? l.sect_end : len;
		fwrite(buf, 1, at, f);
		if (at > 0 && buf[at - 1] != '\n')
			fputs(nl, f);
		if (!l.sect_found)
			fprintf(f, "[%s]%s", section, nl);
		fprintf(f, "%s=%s%s", key, value, nl);
		fputs(buf + at, f);
	}
	ok = (fclose(f) == 0);
	free(buf);
	return ok;
}
