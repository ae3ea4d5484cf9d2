#!/bin/sh
# Da control total a todos sobre el archivo o la carpeta del primer argumento (el log o la
# carpeta del respaldo temporal, nunca la carpeta del ensamblado); crea el archivo si no existe.
[ -e "$1" ] || touch "$1"
chmod a+rwX "$1"
