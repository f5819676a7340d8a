<?php
// Stand-in for the LansaTia web installer, which the installer copies to install.php on a new
// installation and drives phase by phase:
//   1  the PHP requirements: {"ready": bool, "extensions": {name: loaded}} (no session needed)
//   2  the database connection with the default settings
//   3  writes the posted database settings into includes/my_defines.php
//   4  installs lansatia.sql into that database; install.php then removes itself
// Phases 2 to 4 need the session of the installer's login on index.php.
session_start();
require __DIR__ . '/includes/database.php';
header('Content-Type: application/json');

function np_requirements()
{
    $extensions = array();
    foreach (array('mysqli', 'json', 'session') as $name) {
        $extensions[$name] = extension_loaded($name);
    }
    return array('ready' => !in_array(false, $extensions, true), 'extensions' => $extensions);
}

function np_answer($ok, $message)
{
    echo json_encode(array('success' => $ok ? 1 : 0, 'message' => $message));
    exit;
}

$phase = isset($_REQUEST['phase']) ? (int)$_REQUEST['phase'] : 1;
if ($phase > 1 && empty($_SESSION['login'])) {
    http_response_code(403);
    np_answer(false, 'Sign in first.');
}

switch ($phase) {
    case 1:
        echo json_encode(np_requirements());
        break;
    case 2:
        require __DIR__ . '/includes/my_defines.default.php';
        $db = np_connect(NP_HOST, NP_USER, NP_PASS, null, NP_PORT, $error);
        np_answer($db !== null, $db ? 'Connected to the database server.' : $error);
        break;
    case 3:
        require __DIR__ . '/includes/my_defines.default.php';
        $defines = "<?php\n// Written by the LansaTia web installer.\n";
        foreach (array('NP_HOST' => 'np_host', 'NP_USER' => 'np_user', 'NP_PASS' => 'np_pass', 'NP_DB' => 'np_db') as $define => $field) {
            $value = isset($_POST[$field]) ? $_POST[$field] : constant($define);
            $defines .= "define('" . $define . "', " . var_export($value, true) . ");\n";
        }
        $defines .= "define('NP_PORT', " . (int)NP_PORT . ");\n";
        $ok = file_put_contents(__DIR__ . '/includes/my_defines.php', $defines) !== false;
        np_answer($ok, $ok ? 'Database settings written.' : 'Cannot write includes/my_defines.php');
        break;
    case 4:
        $requirements = np_requirements();
        if (!$requirements['ready']) {
            header('Content-Type: text/html');
            echo '<p style="color:red">A required PHP extension is missing.</p><p>You must resolve the issues marked in red before the database can be installed.</p>';
            exit;
        }
        require __DIR__ . '/includes/my_defines.php';
        $db = np_connect(NP_HOST, NP_USER, NP_PASS, null, NP_PORT, $error);
        if (!$db) {
            np_answer(false, $error);
        }
        $db->query('CREATE DATABASE IF NOT EXISTS `' . $db->real_escape_string(NP_DB) . '`');
        $db->select_db(NP_DB);
        $error = np_run_sql($db, file_get_contents(__DIR__ . '/lansatia.sql'));
        if ($error === null && basename(__FILE__) === 'install.php') {
            unlink(__FILE__);
        }
        np_answer($error === null, $error === null ? 'Database installed.' : $error);
        break;
    default:
        np_answer(false, 'Unknown phase.');
}
