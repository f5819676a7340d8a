/*
 * Stand-in for the Windows programs that the installer starts from the installation folder:
 * httpd, mysqld, mysql, mysqldump, mysqladmin, mysql_install_db, php, "LansaTia Client Service"
 * and "LansaTia Client". Each X.exe is the .NET launcher (Launcher.cs), which execs this helper,
 * built under the name X beside it; the helper's own name picks what it does. It turns the
 * backslashes in its arguments into slashes and hands on to Debian's real programs (mariadbd,
 * mariadb, mariadb-dump, mariadb-admin, mariadb-install-db, php, "php -S" for httpd and the client
 * service). Paths come from the helper's own place, so the configuration files hold none.
 *
 * Where the installer checks a process by name, the helper forks a child that keeps the helper's
 * name, writes the pid file the installer reads, dies with its parent (PR_SET_PDEATHSIG) and runs
 * the real program as its own child; the parent waits for it. There is no Windows service manager
 * here, so the service commands are refused.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <netinet/in.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define PHP "/usr/bin/php"
#define MARIADBD "/usr/sbin/mariadbd"

static char self_dir[PATH_MAX];
static pid_t real_pid = 0;

static char *path_join(const char *a, const char *b)
{
    char *p = malloc(strlen(a) + strlen(b) + 2);
    sprintf(p, "%s/%s", a, b);
    return p;
}

static char *format(const char *fmt, const char *value)
{
    char *p = malloc(strlen(fmt) + strlen(value) + 1);
    sprintf(p, fmt, value);
    return p;
}

static void slashes(char *s)
{
    for (; *s; s++)
        if (*s == '\\') *s = '/';
}

static int has_arg(int argc, char **argv, const char *arg)
{
    for (int i = 1; i < argc; i++)
        if (strcmp(argv[i], arg) == 0) return 1;
    return 0;
}

static int refuse_service(const char *name)
{
    fprintf(stderr, "%s stand-in: there is no Windows service manager here; run it as a user process.\n", name);
    return 1;
}

/* Builds { program, fixed..., argv[1..] } with the fixed arguments after the caller's ones. */
static char **command(const char *program, int argc, char **argv, char **extra)
{
    int n = 0;
    while (extra && extra[n]) n++;
    char **cmd = calloc(argc + n + 1, sizeof(char *));
    cmd[0] = (char *)program;
    for (int i = 1; i < argc; i++) cmd[i] = argv[i];
    for (int i = 0; i < n; i++) cmd[argc + i] = extra[i];
    return cmd;
}

static void detach_stdio(const char *log)
{
    int in = open("/dev/null", O_RDONLY);
    int out = open(log, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (in >= 0) dup2(in, 0);
    if (out >= 0) { dup2(out, 1); dup2(out, 2); }
    for (int fd = 3; fd < 1024; fd++) close(fd);
}

static void forward_signal(int sig)
{
    if (real_pid > 0) kill(real_pid, sig);
}

static int exit_status(int status)
{
    return WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
}

/* The pid in the file, when it is a live copy of this program; else 0. */
static pid_t running_copy(const char *pidfile)
{
    int pid = 0;
    FILE *f = pidfile ? fopen(pidfile, "r") : NULL;
    if (!f) return 0;
    if (fscanf(f, "%d", &pid) != 1) pid = 0;
    fclose(f);
    char link[64], exe[PATH_MAX], self[PATH_MAX];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t a = pid > 0 ? readlink(link, exe, sizeof exe - 1) : -1;
    ssize_t b = readlink("/proc/self/exe", self, sizeof self - 1);
    if (a <= 0 || b <= 0) return 0;
    exe[a] = 0;
    self[b] = 0;
    return strcmp(exe, self) == 0 ? pid : 0;
}

/*
 * Runs cmd (or, without one, just stays) in a child that keeps this program's name and writes
 * its pid to pidfile; waits for it. Like the real server, a second copy does not start while the
 * first one runs (it could not have its port), and leaves the first one's pid file alone.
 */
static int run_named_child(const char *pidfile, const char *log, char **cmd)
{
    pid_t other = running_copy(pidfile);
    if (other)
    {
        fprintf(stderr, "%s is already running (pid %d).\n", pidfile, other);
        return 1;
    }
    detach_stdio(log);
    pid_t parent = getpid();
    pid_t child = fork();
    if (child < 0) return 1;
    if (child == 0)
    {
        prctl(PR_SET_PDEATHSIG, SIGTERM);
        if (getppid() != parent) _exit(1);
        if (pidfile)
        {
            FILE *f = fopen(pidfile, "w");
            if (f) { fprintf(f, "%d\n", getpid()); fclose(f); }
        }
        int status = 0;
        if (cmd)
        {
            real_pid = fork();
            if (real_pid == 0)
            {
                prctl(PR_SET_PDEATHSIG, SIGTERM);
                execv(cmd[0], cmd);
                perror(cmd[0]);
                _exit(127);
            }
            signal(SIGTERM, forward_signal);
            signal(SIGINT, forward_signal);
            while (waitpid(real_pid, &status, 0) < 0 && errno == EINTR) { }
        }
        else
        {
            for (;;) pause();
        }
        if (running_copy(pidfile) == getpid()) unlink(pidfile);
        _exit(exit_status(status));
    }
    int status = 0;
    while (waitpid(child, &status, 0) < 0 && errno == EINTR) { }
    return exit_status(status);
}

static int port_open(int port)
{
    int s = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port) };
    inet_pton(AF_INET, "127.0.0.1", &a.sin_addr);
    int ok = connect(s, (struct sockaddr *)&a, sizeof a) == 0;
    close(s);
    return ok;
}

/* Copies from one descriptor to another with each "\n" written as "\r\n". */
static int copy_crlf(int from, int to)
{
    char in[4096], out[8192];
    ssize_t n = read(from, in, sizeof in);
    if (n <= 0) return 0;
    size_t m = 0;
    for (ssize_t i = 0; i < n; i++)
    {
        if (in[i] == '\n') out[m++] = '\r';
        out[m++] = in[i];
    }
    for (size_t done = 0; done < m;)
    {
        ssize_t w = write(to, out + done, m - done);
        if (w <= 0) return 0;
        done += w;
    }
    return 1;
}

/* The Windows mysql client: waits for the server's port, runs mariadb, keeps CRLF line ends. */
static int run_mysql(int argc, char **argv)
{
    int port = 53306;
    for (int i = 1; i < argc; i++)
        if (strncmp(argv[i], "--port=", 7) == 0) port = atoi(argv[i] + 7);
    for (int i = 0; i < 100 && !port_open(port); i++) usleep(100000);

    int out[2], err[2];
    if (pipe(out) < 0 || pipe(err) < 0) return 1;
    pid_t child = fork();
    if (child == 0)
    {
        dup2(out[1], 1);
        dup2(err[1], 2);
        close(out[0]); close(out[1]); close(err[0]); close(err[1]);
        char **cmd = command("/usr/bin/mariadb", argc, argv, NULL);
        execv(cmd[0], cmd);
        perror(cmd[0]);
        _exit(127);
    }
    close(out[1]);
    close(err[1]);
    struct pollfd fds[2] = { { out[0], POLLIN, 0 }, { err[0], POLLIN, 0 } };
    int open_count = 2;
    while (open_count > 0)
    {
        if (poll(fds, 2, -1) < 0 && errno != EINTR) break;
        for (int i = 0; i < 2; i++)
        {
            if (fds[i].fd >= 0 && fds[i].revents)
            {
                if (!copy_crlf(fds[i].fd, i == 0 ? 1 : 2))
                {
                    close(fds[i].fd);
                    fds[i].fd = -1;
                    open_count--;
                }
            }
        }
    }
    int status = 0;
    waitpid(child, &status, 0);
    return exit_status(status);
}

static int run_and_wait(char **cmd)
{
    pid_t child = fork();
    if (child == 0)
    {
        execv(cmd[0], cmd);
        perror(cmd[0]);
        _exit(127);
    }
    int status = 0;
    waitpid(child, &status, 0);
    return exit_status(status);
}

/* The "Listen" address of httpd.conf, with 127.0.0.1 where only a port is given. */
static char *listen_address(const char *conf)
{
    static char address[128] = "127.0.0.1:50080";
    FILE *f = fopen(conf, "r");
    char line[512];
    while (f && fgets(line, sizeof line, f))
    {
        char value[100];
        if (sscanf(line, " Listen %99s", value) == 1)
        {
            if (strchr(value, ':')) snprintf(address, sizeof address, "%s", value);
            else snprintf(address, sizeof address, "127.0.0.1:%s", value);
            break;
        }
    }
    if (f) fclose(f);
    return address;
}

int main(int argc, char **argv)
{
    char self[PATH_MAX];
    ssize_t len = readlink("/proc/self/exe", self, sizeof self - 1);
    if (len <= 0) return 1;
    self[len] = 0;
    const char *name = strrchr(self, '/') + 1;
    snprintf(self_dir, sizeof self_dir, "%.*s", (int)(name - self - 1), self);
    for (int i = 1; i < argc; i++) slashes(argv[i]);
    const char *user = geteuid() == 0 ? "--user=root" : NULL;

    if (strcmp(name, "httpd") == 0)
    {
        if (has_arg(argc, argv, "-k")) return refuse_service(name);
        char *logs = path_join(self_dir, "../logs");
        mkdir(logs, 0755);
        char *cmd[] = { PHP, "-S", listen_address(path_join(self_dir, "../conf/httpd.conf")), "-t", path_join(self_dir, "../../www"), NULL };
        return run_named_child(path_join(logs, "httpd.pid"), path_join(logs, "error.log"), cmd);
    }
    if (strcmp(name, "mysqld") == 0)
    {
        if (has_arg(argc, argv, "--install") || has_arg(argc, argv, "--remove")) return refuse_service(name);
        char *data = path_join(self_dir, "../data");
        mkdir(data, 0755);
        mkdir(path_join(data, "innodb_redo"), 0755);
        /* A mysql_install_db that is still running holds this lock. */
        int lock = open(path_join(self_dir, "mysql_install_db.lock"), O_RDONLY | O_CREAT, 0644);
        if (lock >= 0) { flock(lock, LOCK_SH); close(lock); }
        /* The redo log lives in a folder of its own: the installer deletes data\ib_logfile0 and
           ib_logfile1 before a start after a clean shutdown, which this MariaDB, unlike 10.4, does
           not survive. */
        char *extra[] = { format("--datadir=%s", data), format("--socket=%s/mysqld.sock", data),
            format("--log-error=%s/mysqld.err", data), format("--pid-file=%s/mariadbd.pidfile", data),
            format("--innodb-log-group-home-dir=%s/innodb_redo", data), (char *)user, NULL };
        return run_named_child(path_join(data, "mysqld.pid"), path_join(data, "mysqld.log"), command(MARIADBD, argc, argv, extra));
    }
    if (strcmp(name, "mysql_install_db") == 0)
    {
        char *data = path_join(self_dir, "../data");
        mkdir(data, 0755);
        mkdir(path_join(data, "innodb_redo"), 0755);
        detach_stdio(path_join(self_dir, "../mysql_install_db.log"));
        int lock = open(path_join(self_dir, "mysql_install_db.lock"), O_RDONLY | O_CREAT, 0644);
        if (lock >= 0) flock(lock, LOCK_EX);
        char *cmd[] = { "/usr/bin/mariadb-install-db", format("--defaults-file=%s", path_join(self_dir, "my.ini")), format("--datadir=%s", data),
            "--auth-root-authentication-method=normal", "--skip-test-db",
            format("--innodb-log-group-home-dir=%s/innodb_redo", data), (char *)user, NULL };
        return run_and_wait(cmd);
    }
    if (strcmp(name, "mysql") == 0) return run_mysql(argc, argv);
    if (strcmp(name, "mysqldump") == 0) return run_and_wait(command("/usr/bin/mariadb-dump", argc, argv, NULL));
    if (strcmp(name, "mysqladmin") == 0) return run_and_wait(command("/usr/bin/mariadb-admin", argc, argv, NULL));
    if (strcmp(name, "php") == 0)
    {
        char **cmd = command(PHP, argc, argv, NULL);
        execv(cmd[0], cmd);
        perror(cmd[0]);
        return 127;
    }
    if (strcmp(name, "LansaTia Client Service") == 0)
    {
        char *cmd[] = { PHP, "-S", "127.0.0.1:50081", "-t", self_dir, NULL };
        return run_named_child(path_join(self_dir, "process.pid"), path_join(self_dir, "service.log"), cmd);
    }
    if (strcmp(name, "LansaTia Client") == 0)
    {
        FILE *f = fopen(path_join(self_dir, "client.log"), "a");
        if (f)
        {
            for (int i = 1; i < argc; i++) fprintf(f, "%s%s", i > 1 ? " " : "", argv[i]);
            fprintf(f, "\n");
            fclose(f);
        }
        return run_named_child(NULL, "/dev/null", NULL);
    }
    fprintf(stderr, "%s: no such stand-in program\n", name);
    return 127;
}
