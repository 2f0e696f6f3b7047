#!/usr/bin/env python3
"""STAND-IN for the BUSY-to-Tally converter (an outside program that is not rebuilt here).

Usage: busy_converter.py <BUSY folder> <output folder> <Tally company> <years, e.g. "2023,2024">

Reads db1YYYY.bds of each year (YYYY = the year the financial year starts, April to March)
from the BUSY folder and writes, in Tally's import format (ENVELOPE / REQUESTDATA /
TALLYMESSAGE, SVCURRENTCOMPANY = the company), 01_Masters.xml (the masters of every year,
each once) and 02_Vouchers_YYYY.xml (that year's vouchers, REFERENCE "BUSY YYYY VchCode N").
It prints its progress on standard output; an error goes to standard error, exit code 1.

A stand-in .bds file is UTF-8 text, one record a line, fields separated by "|"; blank lines
and lines starting with "#" are skipped:
  GROUP|<name>|<parent group>
  LEDGER|<name>|<group>
  UNIT|<name>
  ITEM|<name>|<unit>                          a stock item
  VCH|<VchCode>|<voucher type>|<yyyy-mm-dd>|<number>[|<narration>]
  DR|<ledger>|<amount>                        a ledger entry of the voucher above
  CR|<ledger>|<amount>
  IN|<item>|<quantity>|<unit>|<rate>          a stock line of the voucher above (OUT: goes out)
  OUT|<item>|<quantity>|<unit>|<rate>
"""
import os
import sys
from decimal import Decimal, InvalidOperation
from xml.sax.saxutils import escape, quoteattr

FIELDS = {"GROUP": 3, "LEDGER": 3, "UNIT": 2, "ITEM": 3, "VCH": 5, "DR": 3, "CR": 3, "IN": 5, "OUT": 5}


class BusyError(Exception):
    pass


def number(value, where):
    try:
        return Decimal(value.strip())
    except InvalidOperation:
        raise BusyError("%s: '%s' is not a number." % (where, value))


def read_file(path, name, masters, order):
    vouchers, voucher = [], None
    with open(path, encoding="utf-8") as source:
        for line_number, line in enumerate(source, 1):
            line = line.strip()
            if not line or line.startswith("#"):
                continue
            fields = [field.strip() for field in line.split("|")]
            where = "%s line %d" % (name, line_number)
            kind = fields[0].upper()
            if kind not in FIELDS:
                raise BusyError("%s: unknown record '%s'." % (where, fields[0]))
            if len(fields) < FIELDS[kind]:
                raise BusyError("%s: %s needs %d fields." % (where, kind, FIELDS[kind]))
            if kind in ("GROUP", "LEDGER", "UNIT", "ITEM"):
                if (kind, fields[1].lower()) not in masters:
                    masters[(kind, fields[1].lower())] = fields[1:]
                    order.append((kind, fields[1].lower()))
            elif kind == "VCH":
                voucher = {"code": fields[1], "type": fields[2], "date": fields[3].replace("-", ""), "number": fields[4],
                           "narration": fields[5] if len(fields) > 5 else "", "ledgers": [], "stock": []}
                vouchers.append(voucher)
            elif voucher is None:
                raise BusyError("%s: %s comes before any VCH." % (where, kind))
            elif kind in ("DR", "CR"):
                amount = number(fields[2], where)
                voucher["ledgers"].append((fields[1], -amount if kind == "DR" else amount))
            else:
                quantity, rate = number(fields[2], where), number(fields[4], where)
                voucher["stock"].append((fields[1], kind == "IN", quantity, fields[3], rate))
    return vouchers


def master_xml(kind, fields):
    name = quoteattr(fields[0])
    if kind == "UNIT":
        return "<UNIT NAME=%s ACTION=\"Create\"><NAME>%s</NAME><ISSIMPLEUNIT>Yes</ISSIMPLEUNIT></UNIT>" % (name, escape(fields[0]))
    if kind == "ITEM":
        return "<STOCKITEM NAME=%s ACTION=\"Create\"><BASEUNITS>%s</BASEUNITS></STOCKITEM>" % (name, escape(fields[1]))
    return "<%s NAME=%s ACTION=\"Create\"><PARENT>%s</PARENT></%s>" % (kind, name, escape(fields[1]), kind)


def voucher_xml(year, voucher):
    parts = ["<VOUCHER VCHTYPE=%s ACTION=\"Create\"><DATE>%s</DATE><VOUCHERTYPENAME>%s</VOUCHERTYPENAME>"
             "<VOUCHERNUMBER>%s</VOUCHERNUMBER><REFERENCE>BUSY %s VchCode %s</REFERENCE>" % (
                 quoteattr(voucher["type"]), voucher["date"], escape(voucher["type"]), escape(voucher["number"]),
                 year, escape(voucher["code"]))]
    if voucher["ledgers"]:
        parts.append("<PARTYLEDGERNAME>%s</PARTYLEDGERNAME>" % escape(voucher["ledgers"][0][0]))
    parts.append("<NARRATION>%s</NARRATION><ISINVOICE>%s</ISINVOICE>" % (escape(voucher["narration"]), "Yes" if voucher["stock"] else "No"))
    for ledger, amount in voucher["ledgers"]:
        parts.append("<ALLLEDGERENTRIES.LIST><LEDGERNAME>%s</LEDGERNAME><ISDEEMEDPOSITIVE>%s</ISDEEMEDPOSITIVE>"
                     "<AMOUNT>%.2f</AMOUNT></ALLLEDGERENTRIES.LIST>" % (escape(ledger), "Yes" if amount < 0 else "No", amount))
    for item, inward, quantity, unit, rate in voucher["stock"]:
        amount = quantity * rate
        parts.append("<ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>%s</STOCKITEMNAME><ISDEEMEDPOSITIVE>%s</ISDEEMEDPOSITIVE>"
                     "<RATE>%s/%s</RATE><AMOUNT>%.2f</AMOUNT><ACTUALQTY>%s %s</ACTUALQTY><BILLEDQTY>%s %s</BILLEDQTY>"
                     "</ALLINVENTORYENTRIES.LIST>" % (escape(item), "Yes" if inward else "No", rate, escape(unit),
                                                      -amount if inward else amount, quantity, escape(unit), quantity, escape(unit)))
    parts.append("</VOUCHER>")
    return "".join(parts)


def write_import(path, report, company, messages):
    with open(path, "w", encoding="utf-8") as target:
        target.write("<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC>"
                     "<REPORTNAME>%s</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>%s</SVCURRENTCOMPANY></STATICVARIABLES>"
                     "</REQUESTDESC><REQUESTDATA>\n" % (report, escape(company)))
        for message in messages:
            target.write("<TALLYMESSAGE>%s</TALLYMESSAGE>\n" % message)
        target.write("</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>\n")


def convert(folder, output, company, years):
    masters, order, vouchers = {}, [], {}
    for year in years:
        name = "db1%s.bds" % year
        path = os.path.join(folder, name)
        print("Reading " + path, flush=True)
        if not os.path.isfile(path):
            raise BusyError("%s was not found in %s." % (name, folder))
        before = len(order)
        vouchers[year] = read_file(path, name, masters, order)
        print("%s: %d masters, %d vouchers" % (name, len(order) - before, len(vouchers[year])), flush=True)
    print("Target Tally company: " + company, flush=True)
    os.makedirs(output, exist_ok=True)
    write_import(os.path.join(output, "01_Masters.xml"), "All Masters", company, [master_xml(kind, masters[(kind, key)]) for kind, key in order])
    print("Created 01_Masters.xml (%d masters)" % len(order), flush=True)
    unbalanced = 0
    for year in years:
        write_import(os.path.join(output, "02_Vouchers_%s.xml" % year), "Vouchers", company, [voucher_xml(year, v) for v in vouchers[year]])
        print("Created 02_Vouchers_%s.xml (%d vouchers)" % (year, len(vouchers[year])), flush=True)
        unbalanced += sum(1 for v in vouchers[year] if sum(a for _, a in v["ledgers"]) != sum((q * r if i else -q * r) for _, i, q, _, r in v["stock"]))
    print("Audit summary: %d vouchers checked, %d unbalanced" % (sum(len(v) for v in vouchers.values()), unbalanced), flush=True)
    print("Audit result: %s" % ("passed" if unbalanced == 0 else "%d unbalanced voucher(s) kept as given" % unbalanced), flush=True)


def main():
    if len(sys.argv) != 5:
        print(__doc__.splitlines()[2], file=sys.stderr)
        return 2
    years = [year.strip() for year in sys.argv[4].split(",") if year.strip()]
    try:
        if not all(len(year) == 4 and year.isdigit() for year in years) or not years:
            raise BusyError("Years must be four-digit years separated by commas: '%s'." % sys.argv[4])
        convert(sys.argv[1], sys.argv[2], sys.argv[3], years)
    except (BusyError, OSError, UnicodeDecodeError) as error:
        print("Conversion failed: %s" % error, file=sys.stderr, flush=True)
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())
