<?php
// Stand-in for the LansaTia web application's start page: the login page, and the login that the
// installer posts before it drives the web installer (accepted while install.php is present, the
// users table is checked otherwise).
session_start();
require __DIR__ . '/includes/version.php';
require __DIR__ . '/includes/database.php';

if ($_SERVER['REQUEST_METHOD'] === 'POST' && isset($_POST['entered_login'])) {
    $login = $_POST['entered_login'];
    $password = isset($_POST['entered_password']) ? $_POST['entered_password'] : '';
    $ok = false;
    if (is_file(__DIR__ . '/install.php')) {
        $ok = $login === 'admin' && $password === 'pass';
    } elseif (is_file(__DIR__ . '/includes/my_defines.php')) {
        require __DIR__ . '/includes/my_defines.php';
        $db = np_connect(NP_HOST, NP_USER, NP_PASS, NP_DB, NP_PORT);
        if ($db) {
            $query = $db->prepare('SELECT COUNT(*) FROM users WHERE login = ? AND password = SHA2(?, 256)');
            $query->bind_param('ss', $login, $password);
            $query->execute();
            $query->bind_result($count);
            $query->fetch();
            $ok = $count > 0;
        }
    }
    if ($ok) {
        $_SESSION['login'] = $login;
    }
    header('Content-Type: application/json');
    echo json_encode(array('success' => $ok ? 1 : 0));
    exit;
}
?>
<!DOCTYPE html>
<html>
<head><title>LansaTia</title></head>
<body>
<!-- 897766129-81340687789-LOGIN-PAGE-13462790146-88691643908 -->
<h1>LansaTia</h1>
<p>Release: <?php echo htmlspecialchars(NP_RELEASE); ?></p>
<form method="post" action="index.php">
    <label>Login <input name="entered_login"></label>
    <label>Password <input name="entered_password" type="password"></label>
    <button type="submit">Sign in</button>
</form>
</body>
</html>
