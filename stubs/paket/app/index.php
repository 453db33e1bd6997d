<?php
// Stand-in for the LANVEDOR Cloud web app: a page with the version and the last run of the schedule.
require __DIR__ . '/kern/Basis.php';
$lauf = @file_get_contents(__DIR__ . '/letzter-lauf.txt');
?><!DOCTYPE html>
<html><head><meta charset="utf-8"><title>LANVEDOR Cloud</title></head>
<body>
<h1>LANVEDOR Cloud</h1>
<p>Version <?= htmlspecialchars(LANVEDOR_CLOUD_VERSION) ?></p>
<p>Schedule last ran: <?= $lauf === false ? 'never' : htmlspecialchars($lauf) ?></p>
</body></html>
