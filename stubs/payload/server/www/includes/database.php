<?php
// Stand-in for the LansaTia web application's database helpers.

/** A connection to MariaDB, or null; $error tells why not. */
function np_connect($host, $user, $pass, $db, $port, &$error = null)
{
    mysqli_report(MYSQLI_REPORT_OFF);
    $connection = @new mysqli($host, $user, $pass, $db, (int)$port);
    if ($connection->connect_errno) {
        $error = $connection->connect_error;
        return null;
    }
    return $connection;
}

/** Runs the statements of an SQL script; returns null, or the first error. */
function np_run_sql($connection, $sql)
{
    if (trim($sql) === '') {
        return null;
    }
    if (!$connection->multi_query($sql)) {
        return $connection->error;
    }
    do {
        if ($result = $connection->store_result()) {
            $result->free();
        }
    } while ($connection->more_results() && $connection->next_result());
    return $connection->errno ? $connection->error : null;
}
