/* Stand-in for the Windows kernel32 library on this host: the two private-profile (INI file)
   functions that AldeTo calls, doing the real work on the file they name. Built as
   libkernel32.so, which Mono loads for [DllImport("kernel32")]. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* where a key stands in a file: its line, its value, and the end of its section */
struct spot
{
    long line_start, line_end;     /* the key's line, without its line ending; -1 when missing */
    long value_start, value_end;   /* its value, blanks trimmed */
    long section_end;              /* just past the section's last non-blank line; -1 when missing */
};

static char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *text;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(*len + 1);
    if (text && fread(text, 1, *len, f) != (size_t)*len)
    {
        free(text);
        text = NULL;
    }
    fclose(f);
    return text;
}

static void trim(const char *text, long *start, long *end)
{
    while (*start < *end && isspace((unsigned char)text[*start]))
        (*start)++;
    while (*end > *start && isspace((unsigned char)text[*end - 1]))
        (*end)--;
}

static int same(const char *text, long start, long end, const char *name)
{
    size_t n = strlen(name);
    return (size_t)(end - start) == n && strncasecmp(text + start, name, n) == 0;
}

static void find(const char *text, long len, const char *section, const char *key, struct spot *s)
{
    long pos = 0;
    int inside = 0;
    s->line_start = s->section_end = -1;
    while (pos < len)
    {
        long start = pos, end, next, equal;
        const char *nl = memchr(text + pos, '\n', len - pos);
        next = nl ? nl - text + 1 : len;
        end = next;
        trim(text, &start, &end);
        pos = next;
        if (start == end)
            continue;
        if (text[start] == '[')
        {
            long name_start = start + 1, name_end = end;
            const char *close = memchr(text + name_start, ']', end - name_start);
            if (close)
                name_end = close - text;
            trim(text, &name_start, &name_end);
            inside = same(text, name_start, name_end, section);
            if (inside)
                s->section_end = next;
            continue;
        }
        if (!inside)
            continue;
        s->section_end = next;
        for (equal = start; equal < end && text[equal] != '='; equal++)
            ;
        if (equal < end && s->line_start < 0)
        {
            long key_end = equal;
            trim(text, &start, &key_end);
            if (same(text, start, key_end, key))
            {
                s->line_start = start;
                s->line_end = end;
                s->value_start = equal + 1;
                s->value_end = end;
                trim(text, &s->value_start, &s->value_end);
            }
        }
    }
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *buffer, int size, const char *file)
{
    long len = 0, count;
    const char *value = def ? def : "";
    struct spot s;
    char *text;
    if (size <= 0)
        return 0;
    text = read_file(file, &len);
    count = strlen(value);
    if (text)
    {
        find(text, len, section, key, &s);
        if (s.line_start >= 0)
        {
            value = text + s.value_start;
            count = s.value_end - s.value_start;
        }
    }
    if (count > size - 1)
        count = size - 1;
    memcpy(buffer, value, count);
    buffer[count] = '\0';
    free(text);
    return (unsigned int)count;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    long len = 0, cut_start, cut_end;
    struct spot s;
    char *text = read_file(file, &len);
    const char *lead = "";
    FILE *f;
    if (!text)
        text = calloc(1, 1);
    find(text, len, section, key, &s);
    if (s.line_start >= 0)
    {
        cut_start = s.line_start;
        cut_end = s.line_end;
    }
    else
    {
        cut_start = cut_end = s.section_end >= 0 ? s.section_end : len;
        if (cut_start > 0 && text[cut_start - 1] != '\n')
            lead = "\n";
    }
    f = fopen(file, "wb");
    if (!f)
    {
        free(text);
        return 0;
    }
    fwrite(text, 1, cut_start, f);
    fputs(lead, f);
    if (s.line_start < 0 && s.section_end < 0)
        fprintf(f, "[%s]\n", section);
    fprintf(f, "%s=%s", key, value ? value : "");
    if (s.line_start < 0)
        fputs("\n", f);
    fwrite(text + cut_end, 1, len - cut_end, f);
    fclose(f);
    free(text);
    return 1;
}
