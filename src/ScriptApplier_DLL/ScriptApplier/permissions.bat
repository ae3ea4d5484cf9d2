#!/bin/sh
# Da control total a todos sobre la carpeta del primer argumento.
chmod -R a+rwX "$1"
