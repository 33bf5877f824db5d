#!/bin/sh
# Printer stand-in (not part of BrataDex): Debian's CUPS with the cups-pdf driver takes the place of
# a real printer. It installs both packages, starts cupsd in the background, creates the queue "PDF"
# as the default printer and lets cups-pdf write every printed job as a PDF into one folder.
#   usage: sh stubs/printer/start-printer.sh [output-folder]   (default /tmp/bratadex-printer-out)
# Needs root. Stop it again with: kill $(cat /run/cups/cupsd.pid), or the pid this script prints.
set -e
OUT_DIR="${1:-/tmp/bratadex-printer-out}"

if ! command -v cupsd >/dev/null 2>&1 || [ ! -x /usr/lib/cups/backend/cups-pdf ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
fi

mkdir -p "$OUT_DIR"
chmod 0777 "$OUT_DIR"
# cups-pdf writes into "Out"; the default is the job owner's ~/PDF.
sed -i "s|^#\{0,1\}Out .*|Out $OUT_DIR|" /etc/cups/cups-pdf.conf

if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    mkdir -p /run/cups
    cupsd -f >/tmp/bratadex-cupsd.log 2>&1 &
    echo "printer.cupsdPid=$!"
    i=0
    until lpstat -r 2>/dev/null | grep -q "is running"; do
        i=$((i + 1))
        if [ "$i" -gt 50 ]; then
            echo "printer.status=cupsd-not-started (see /tmp/bratadex-cupsd.log)" >&2
            exit 1
        fi
        sleep 0.2
    done
fi

lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
echo "printer.name=PDF"
echo "printer.outputPath=$OUT_DIR"
