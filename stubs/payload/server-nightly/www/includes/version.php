<?php
// Stand-in for the LansaTia web application's release information (nightly channel).
define('NP_RELEASE', 'Nightly');
