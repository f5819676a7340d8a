<?php
// Stand-in for the LansaTia web application's default database settings; the web installer
// (np_install.php, phase 3) writes includes/my_defines.php from the values the installer posts.
define('NP_HOST', '127.0.0.1');
define('NP_USER', 'root');
define('NP_PASS', '');
define('NP_DB', 'lansatia');
define('NP_PORT', 53306);
