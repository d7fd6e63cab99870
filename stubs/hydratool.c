/* Stand-in for the outside tools that AldeTo starts: HydraDownloaderUI.exe,
   HydraCompanySetting.exe, fdpredeploy.exe, HydraDeployUI.exe and twCreateShortCut.exe. `make`
   builds it under each of those names; it tells them apart by its own name.
   Each one appends its name and its arguments to the file named by -log=, or to NAME.log in its
   working directory, and exits with 0, or with the number in the environment variable NAME_EXIT.
   HydraDownloaderUI needs a readable -clientFile= and makes the -downloadTo= folder; without
   -once it is the background downloader and keeps running until it is ended. HydraDeployUI
   needs the -source= folder. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* the value of the argument written NAME=value, or NULL */
static const char *option(int argc, char **argv, const char *name)
{
    size_t n = strlen(name);
    int i;
    for (i = 1; i < argc; i++)
        if (strncmp(argv[i], name, n) == 0 && argv[i][n] == '=')
            return argv[i] + n + 1;
    return NULL;
}

static int flag(int argc, char **argv, const char *name)
{
    int i;
    for (i = 1; i < argc; i++)
        if (strcmp(argv[i], name) == 0)
            return 1;
    return 0;
}

int main(int argc, char **argv)
{
    char name[256], path[300];
    const char *base = strrchr(argv[0], '/'), *log = option(argc, argv, "-log"), *code;
    size_t n;
    struct stat st;
    FILE *f;
    int i;

    snprintf(name, sizeof name, "%s", base ? base + 1 : argv[0]);
    n = strlen(name);
    if (n > 4 && strcmp(name + n - 4, ".exe") == 0)
        name[n - 4] = '\0';
    snprintf(path, sizeof path, "%s.log", name);
    f = fopen(log ? log : path, "a");
    if (f)
    {
        fputs(name, f);
        for (i = 1; i < argc; i++)
            fprintf(f, " %s", argv[i]);
        fputc('\n', f);
        fclose(f);
    }

    if (strcmp(name, "HydraDownloaderUI") == 0)
    {
        const char *client = option(argc, argv, "-clientFile"), *target = option(argc, argv, "-downloadTo");
        if (!client || !(f = fopen(client, "r")))
            return 1;
        fclose(f);
        if (target)
            mkdir(target, 0755);
        if (!flag(argc, argv, "-once"))
        {
            fclose(stdin);
            fclose(stdout);
            fclose(stderr);
            for (;;)
                pause();
        }
    }
    else if (strcmp(name, "HydraDeployUI") == 0)
    {
        const char *source = option(argc, argv, "-source");
        if (!source || stat(source, &st) != 0 || !S_ISDIR(st.st_mode))
            return 1;
    }

    snprintf(path, sizeof path, "%s_EXIT", name);
    code = getenv(path);
    return code ? atoi(code) : 0;
}
