<?php
// Stand-in for the web app's router: a file under public/ is served as it is, every other request goes to public/index.php.
if (is_file(__DIR__ . '/public' . parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH))) return false;
require __DIR__ . '/public/index.php';
