<?php
// Stand-in for the LansaTia web application's release information.
define('NP_RELEASE', 'Stable');
