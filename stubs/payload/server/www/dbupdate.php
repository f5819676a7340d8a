<?php
// Stand-in for the LansaTia database update script that the installer runs after an update:
//   php dbupdate.php --auth-key N
// N is accepted when its MD5 is the key the installer wrote to uploads/temp/dbupdate.authkey.php.
// Applies dbupdate.sql to the database of includes/my_defines.php and removes it; a failure exits
// non-zero with its message on the error output.
require __DIR__ . '/includes/database.php';

function np_fail($message)
{
    fwrite(STDERR, 'dbupdate: ' . $message . "\n");
    exit(1);
}

if (PHP_SAPI !== 'cli') {
    http_response_code(403);
    exit;
}
$key = null;
for ($i = 1; $i < $argc - 1; $i++) {
    if ($argv[$i] === '--auth-key') {
        $key = $argv[$i + 1];
    }
}
$prefix = '<?php die(); ?>';
$authFile = __DIR__ . '/uploads/temp/dbupdate.authkey.php';
$expected = is_file($authFile) ? substr(file_get_contents($authFile), strlen($prefix)) : '';
if ($key === null || $expected === '' || md5($key) !== trim($expected)) {
    np_fail('the auth key is not valid.');
}

$sqlFile = __DIR__ . '/dbupdate.sql';
if (!is_file($sqlFile)) {
    echo "No database update to apply.\n";
    exit(0);
}
require __DIR__ . '/includes/my_defines.php';
$db = np_connect(NP_HOST, NP_USER, NP_PASS, NP_DB, NP_PORT, $error);
if (!$db) {
    np_fail('cannot connect to the database: ' . $error);
}
$error = np_run_sql($db, file_get_contents($sqlFile));
if ($error !== null) {
    np_fail($error);
}
unlink($sqlFile);
echo "Database updated.\n";
