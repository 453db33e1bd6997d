<?php
// Stand-in for the LANVEDOR Cloud web app's core: only the version, read by the setup over SSH.
const LANVEDOR_CLOUD_VERSION = '0.1.0';
