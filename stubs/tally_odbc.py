#!/usr/bin/env python3
"""STAND-IN for Tally's ODBC interface (TallyPrime serves ODBC itself; here MariaDB does).

Asks the Tally stand-in on --tally-port for its open companies ("List of Companies") and puts
them in MariaDB under Tally's ODBC names: database tallyodbc_<port>, table Company, column
$Name (so "SELECT $Name FROM Company" works), readable by the MariaDB user "tally" (no
password). Then writes the unixODBC DSN TallyODBC_<port> (Debian's "MariaDB Unicode" driver)
into the odbc.ini given by --odbc-ini (default: $ODBCINI, else ~/.odbc.ini). It starts the
MariaDB server when it is not running and uses its root account through the local socket. Run it again after a company
is opened or closed in the Tally stand-in; --remove drops the database and the DSN.

Usage: python3 stubs/tally_odbc.py --tally-port 9000 [--odbc-ini FILE] [--remove]
"""
import argparse
import configparser
import os
import subprocess
import time
import urllib.request
import xml.etree.ElementTree as ET

COMPANY_LIST = ("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE>"
                "<ID>List of Companies</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML"
                "</SVEXPORTFORMAT></STATICVARIABLES></DESC></BODY></ENVELOPE>")


def open_companies(port):
    for attempt in range(50):
        try:
            request = urllib.request.Request("http://127.0.0.1:%d/" % port, COMPANY_LIST.encode("utf-8"))
            with urllib.request.urlopen(request, timeout=10) as response:
                root = ET.fromstring(response.read())
            return [c.get("NAME") or (c.findtext("NAME") or "") for c in root.iter("COMPANY")]
        except OSError:
            if attempt == 49:
                raise
            time.sleep(0.2)


def sql_text(value):
    return "'" + value.replace("\\", "\\\\").replace("'", "''") + "'"


def fill(port, companies):
    database = "tallyodbc_%d" % port
    rows = ",".join("(%s)" % sql_text(name) for name in companies if name.strip())
    statements = [
        "CREATE DATABASE IF NOT EXISTS %s" % database,
        "CREATE OR REPLACE TABLE %s.Company (`$Name` VARCHAR(250) NOT NULL)" % database,
        "CREATE USER IF NOT EXISTS 'tally'@'localhost'",
        "GRANT SELECT ON `tallyodbc\\_%`.* TO 'tally'@'localhost'",
    ] + (["INSERT INTO %s.Company VALUES %s" % (database, rows)] if rows else [])
    subprocess.run(["mariadb", "--user=root"], input=";\n".join(statements) + ";\n", text=True, check=True)
    return database


def write_dsn(path, port, database):
    config = configparser.ConfigParser(interpolation=None)
    config.optionxform = str
    config.read(path)
    if database:
        config["TallyODBC_%d" % port] = {"Driver": "MariaDB Unicode", "Server": "localhost", "User": "tally", "Database": database}
    else:
        config.remove_section("TallyODBC_%d" % port)
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)
    with open(path, "w") as target:
        config.write(target)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--tally-port", type=int, default=9000)
    parser.add_argument("--odbc-ini", default=os.environ.get("ODBCINI") or os.path.expanduser("~/.odbc.ini"))
    parser.add_argument("--remove", action="store_true")
    args = parser.parse_args()
    subprocess.run("service mariadb status >/dev/null 2>&1 || service mariadb start >/dev/null", shell=True, check=True)
    if args.remove:
        subprocess.run(["mariadb", "--user=root", "-e", "DROP DATABASE IF EXISTS tallyodbc_%d" % args.tally_port], check=True)
        write_dsn(args.odbc_ini, args.tally_port, None)
        return
    companies = open_companies(args.tally_port)
    write_dsn(args.odbc_ini, args.tally_port, fill(args.tally_port, companies))
    print("Tally ODBC stand-in: DSN TallyODBC_%d in %s lists %d open compan%s" % (
        args.tally_port, args.odbc_ini, len(companies), "y" if len(companies) == 1 else "ies"), flush=True)


if __name__ == "__main__":
    main()
