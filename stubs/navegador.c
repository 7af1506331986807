/* Stand-in do navegador do sistema no Mono 6.8 do Debian: o ShellExecute dele acha o xdg-open mas não
   o chama (devolve a falha de procurar a URL como arquivo). Pré-carregada pelo stubs/calldoscria, esta
   biblioteca faz a URL que o Mono procura como arquivo parecer um executável e, no exec, entrega a URL
   ao xdg-open (que usa o navegador padrão, ou o $BROWSER). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* "<pasta>/https://host/..." -> "https://host/..." */
static const char *url(const char *caminho) {
    const char *s = caminho ? strstr(caminho, "://") : NULL;
    while (s && s > caminho && s[-1] != '/') s--;
    return s;
}

int access(const char *caminho, int modo) {
    static int (*real)(const char *, int);
    if (url(caminho)) return 0;
    if (!real) real = dlsym(RTLD_NEXT, "access");
    return real(caminho, modo);
}

int stat(const char *caminho, struct stat *st) {
    static int (*real)(const char *, struct stat *);
    if (url(caminho)) { memset(st, 0, sizeof *st); st->st_mode = S_IFREG | 0755; return 0; }
    if (!real) real = dlsym(RTLD_NEXT, "stat");
    return real(caminho, st);
}

int execve(const char *caminho, char *const argv[], char *const envp[]) {
    static int (*real)(const char *, char *const[], char *const[]);
    const char *u = url(caminho);
    char *const abrir[] = { "xdg-open", (char *)u, NULL };
    if (u) return execvpe("xdg-open", abrir, envp);
    if (!real) real = dlsym(RTLD_NEXT, "execve");
    return real(caminho, argv, envp);
}
