<?php
// Stand-in for the LANVEDOR Cloud web app's schedule: records when it last ran.
file_put_contents(__DIR__ . '/letzter-lauf.txt', date('Y-m-d H:i:s'));
