<?php
// Stand-in for the web app's page: names the app and the requested path.
$path = htmlspecialchars(parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH));
echo "<!DOCTYPE html><title>TalsaDex BeautySoft</title><h1>TalsaDex BeautySoft</h1><p>$path</p>\n";
