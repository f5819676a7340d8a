<?php
// Stand-in for the LansaTia client service's local HTTP interface (127.0.0.1:50081).
header('Content-Type: application/json');
echo json_encode(['service' => 'LansaTia Client Service', 'status' => 'running', 'pid' => getmypid()]);
