#!/usr/bin/env python3
"""STAND-IN for TallyPrime (a host program that is not rebuilt here).

A small HTTP server on a loopback port that answers Tally's XML-over-HTTP interface
generically from an in-memory store of companies loaded from a seed file
(stubs/tally-seed.xml). The store is Tally's own XML: each company holds its masters and
vouchers as the elements Tally imports and exports.

  Export Collection  objects of the collection's TYPE for SVCURRENTCOMPANY (or the desktop's
                     current company), narrowed by FILTERS formulas, with COMPUTE fields
  Export Function    $$LicenseInfo:<SerialNumber|RemoteSerialNumber>
  Export Data        "List of Companies", or a TDL report whose FIELDs SET formulas
  Import             TALLYMESSAGE objects created, altered (ACTION="Alter") or deleted
                     (ACTION="Delete"), answered with Tally's RESPONSE counts; masters are
                     found by name, vouchers by MASTERID or GUID (else by TAGNAME="Voucher
                     Number" TAGVALUE, VCHTYPE and DATE), and every voucher gets Tally's
                     MASTERID, GUID and a new ALTERID; an alteration replaces the fields it
                     names and keeps the others; a voucher naming a ledger or stock item the
                     company lacks is rejected, and so is a USER whose USERROLE
                     the company lacks (Owner is Tally's predefined role of every company) and an
                     object whose BASEUNITS or quantity ("5 Box") names a unit the company lacks
  Formulas           ##variable, "text", $Field, $$IsEqual, $Field:Type:$Name (another object's field)
  SVFROMDATE/SVTODATE narrow a VOUCHER collection to the period (DATE, yyyymmdd)
  Balances           $ClosingBalance of a ledger (its OPENINGBALANCE plus the voucher entries up
                     to SVTODATE; Dr is negative) and $ClosingBalance / $ClosingValue of a stock
                     item (quantity and average-cost value), in FETCH or COMPUTE
  Export Data HTML   (SVEXPORTFORMAT $$SysName:HTML) "Trial Balance" or "Day Book" of the
                     company, rendered from the store as a plain HTML table
  GST filing status  Export Data "GST Return Filing Status" for SVGSTIN answers the seed's
                     GSTPORTAL FILING records of that GSTIN (the GST portal Tally would ask)
A company that is not open answers "Could not set 'SVCurrentCompany' ...".

Usage: python3 stubs/tally_standin.py [--port 9000] [--seed stubs/tally-seed.xml]
"""
import argparse
import os
import re
import threading
import uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

BUILT_IN = {"LIST OF COMPANIES": "COMPANY"}
VOUCHER_REFERENCES = {"LEDGERNAME": "LEDGER", "PARTYLEDGERNAME": "LEDGER", "STOCKITEMNAME": "STOCKITEM"}
UNIT_QUANTITIES = ("ACTUALQTY", "BILLEDQTY")


class TallyError(Exception):
    pass


def text(element, tag):
    child = element.find(tag) if element is not None else None
    return (child.text or "").strip() if child is not None else ""


def object_name(element):
    return (element.get("NAME") or text(element, "NAME")).strip()


def same(left, right):
    return (left or "").strip().lower() == (right or "").strip().lower()


class Store:
    def __init__(self, seed_path):
        root = ET.parse(seed_path).getroot()
        self.lock = threading.Lock()
        self.licence = root.find("LICENCE")
        self.companies = root.findall("COMPANY")
        self.portal = root.findall("GSTPORTAL/FILING")
        self.last_id = 0
        for voucher in root.iter("VOUCHER"):
            self.identify(voucher, loading=True)

    def identify(self, voucher, existing=None, loading=False):
        """Gives a voucher Tally's MASTERID and GUID (kept on alter) and a new ALTERID."""
        for tag in ("MASTERID", "GUID", "ALTERID"):
            value = text(voucher, tag) if loading else text(existing, tag) if tag != "ALTERID" else ""
            if not value:
                self.last_id += 1
                value = "%s-%08x" % (uuid.uuid4(), self.last_id) if tag == "GUID" else str(self.last_id)
            elif value.isdigit():
                self.last_id = max(self.last_id, int(value))
            element = voucher.find(tag)
            if element is None:
                element = ET.SubElement(voucher, tag)
            element.text = value

    def company(self, name):
        if not name:
            current = [c for c in self.companies if c.get("CURRENT") == "Yes" and c.get("OPEN") == "Yes"]
            if not current:
                raise TallyError("No company is open in TallyPrime.")
            return current[0]
        for company in self.companies:
            if company.get("NAME") == name.strip() and company.get("OPEN") == "Yes":
                return company
        raise TallyError("Could not set 'SVCurrentCompany' to '%s'." % name)

    def open_companies(self):
        return [c for c in self.companies if c.get("OPEN") == "Yes"]

    def licence_info(self, parameter):
        key = re.sub(r"\s+", "", parameter or "").upper()
        return (self.licence.get(key) or "") if self.licence is not None else ""


class Request:
    def __init__(self, store, body):
        self.store = store
        self.root = ET.fromstring(body)
        self.kind = text(self.root.find("HEADER"), "TALLYREQUEST").lower()
        self.type = text(self.root.find("HEADER"), "TYPE").lower()
        self.id = text(self.root.find("HEADER"), "ID")
        statics = self.root.find(".//STATICVARIABLES")
        self.variables = {child.tag.upper(): (child.text or "").strip() for child in (statics if statics is not None else [])}
        self.tdl = self.root.find(".//TDLMESSAGE")

    def variable(self, name):
        name = name.upper()
        if name == "SVCURRENTCOMPANY":
            return self.variables.get(name) or self.store.company(None).get("NAME")
        return self.variables.get(name, "")

    def definition(self, tag, name):
        for element in (self.tdl if self.tdl is not None else []):
            if element.tag == tag and same(element.get("NAME"), name):
                return element
        return None

    def value(self, formula, obj):
        formula = formula.strip()
        if formula.startswith("##"):
            return self.variable(formula[2:])
        if formula.startswith('"') and formula.endswith('"'):
            return formula[1:-1]
        if formula.upper().startswith("$$LICENSEINFO:"):
            return self.store.licence_info(formula.split(":", 1)[1])
        other = re.match(r"^\$(\w+):(\w+):(.+)$", formula)
        if other:
            company = self.store.company(self.variables.get("SVCURRENTCOMPANY"))
            name = self.value(other.group(3), obj)
            found = [o for o in company.findall(other.group(2).upper()) if same(object_name(o), name)]
            return self.value("$" + other.group(1), found[0]) if found else ""
        if formula.startswith("$"):
            field = formula[1:].upper()
            return object_name(obj) if field == "NAME" else self.method(obj, field)
        return formula

    def method(self, obj, field):
        """A stored field of the object, or a balance Tally computes for the period."""
        if obj is None or obj.tag not in ("LEDGER", "STOCKITEM") or field not in ("CLOSINGBALANCE", "CLOSINGVALUE"):
            return text(obj, field)
        company = self.store.company(self.variables.get("SVCURRENTCOMPANY"))
        return balances(company, obj, self.variables.get("SVTODATE")).get(field, "")

    def period_vouchers(self, company):
        first, last = self.variables.get("SVFROMDATE") or "0", self.variables.get("SVTODATE") or "99999999"
        return [v for v in company.findall("VOUCHER") if first <= text(v, "DATE") <= last]

    def holds(self, formula, obj):
        match = re.match(r"^\$\$IsEqual:([^:]+):(.+)$", formula.strip(), re.I) or re.match(r"^(.+?)\s*=\s*(.+)$", formula.strip())
        if not match:
            raise TallyError("Unsupported formula: " + formula)
        return same(self.value(match.group(1), obj), self.value(match.group(2), obj))

    def answer(self):
        if self.kind.startswith("import"):
            return self.import_data()
        try:
            if self.type == "collection":
                data = "<COLLECTION>%s</COLLECTION>" % "".join(self.collection())
            elif self.type == "function":
                data = self.function()
            elif self.type == "data" and "HTML" in self.variables.get("SVEXPORTFORMAT", "").upper():
                return self.html_report()
            elif self.type == "data":
                return "<ENVELOPE>%s</ENVELOPE>" % self.report()
            else:
                raise TallyError("Unknown Request, cannot be processed")
        except TallyError as error:
            return ("<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>0</STATUS></HEADER><BODY><DATA>"
                    "<LINEERROR>%s</LINEERROR></DATA></BODY></ENVELOPE>" % escape(str(error)))
        return ("<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DESC></DESC>"
                "<DATA>%s</DATA></BODY></ENVELOPE>" % data)

    def collection(self):
        definition = self.definition("COLLECTION", self.id)
        object_type = text(definition, "TYPE").upper() if definition is not None else BUILT_IN.get(self.id.upper(), self.id.upper())
        if object_type == "COMPANY":
            objects = [self.company_object(company) for company in self.store.open_companies()]
        else:
            objects = list(self.store.company(self.variables.get("SVCURRENTCOMPANY")).findall(object_type))
            first, last = self.variables.get("SVFROMDATE"), self.variables.get("SVTODATE")
            if object_type == "VOUCHER" and (first or last):
                objects = [v for v in objects if (first or "0") <= text(v, "DATE") <= (last or "99999999")]
        if definition is not None:
            for name in ",".join(f.text or "" for f in definition.findall("FILTERS")).split(","):
                formula = self.definition("SYSTEM", name.strip()) if name.strip() else None
                if formula is not None:
                    objects = [obj for obj in objects if self.holds(formula.text or "", obj)]
        rendered = []
        for obj in objects:
            copy = ET.fromstring(ET.tostring(obj))
            for compute in (definition.findall("COMPUTE") if definition is not None else []):
                field, formula = (compute.text or "").split(":", 1)
                ET.SubElement(copy, re.sub(r"\s+", "", field).upper()).text = self.value(formula, obj)
            self.fetch_balances(definition, obj, copy)
            rendered.append(ET.tostring(copy, encoding="unicode"))
        return rendered

    def fetch_balances(self, definition, obj, copy):
        fetched = ",".join(f.text or "" for f in (definition.findall("FETCH") if definition is not None else [])).upper()
        for field in ("CLOSINGBALANCE", "CLOSINGVALUE"):
            if field in re.split(r"\s*,\s*", fetched) and obj.tag in ("LEDGER", "STOCKITEM"):
                for old in copy.findall(field):
                    copy.remove(old)
                ET.SubElement(copy, field).text = self.method(obj, field)

    def company_object(self, company):
        element = ET.Element("COMPANY", NAME=company.get("NAME"))
        ET.SubElement(element, "NAME").text = company.get("NAME")
        element.extend(company.findall("PROFILE/*"))
        return element

    def function(self):
        if not same(self.id, "$$LicenseInfo"):
            raise TallyError("Function '%s' does not exist." % self.id)
        parameter = text(self.root.find(".//FUNCPARAMLIST"), "PARAM")
        return '<RESULT TYPE="String">%s</RESULT>' % escape(self.store.licence_info(parameter))

    def report(self):
        if same(self.id, "List of Companies"):
            return "".join(ET.tostring(self.company_object(c), encoding="unicode") for c in self.store.open_companies())
        if same(self.id, "GST Return Filing Status"):
            return self.filing_status()
        if self.definition("REPORT", self.id) is None:
            raise TallyError("Report '%s' does not exist." % self.id)
        fields = []
        for field in self.tdl.findall("FIELD"):
            tag = text(field, "XMLTAG") or field.get("NAME").upper()
            fields.append("<%s>%s</%s>" % (tag, escape(self.value(text(field, "SET"), None)), tag))
        return "".join(fields)

    def filing_status(self):
        """What the GST portal holds for SVGSTIN, asked through an open company."""
        self.store.company(self.variables.get("SVCURRENTCOMPANY"))
        records = [r for r in self.store.portal if same(r.get("GSTIN"), self.variables.get("SVGSTIN"))]
        return "<RETURNCOUNT>%d</RETURNCOUNT>%s" % (len(records), "".join(
            "<GSTFILINGSTATUS.LIST>%s</GSTFILINGSTATUS.LIST>" % "".join(
                "<%s>%s</%s>" % (key, escape(value), key) for key, value in r.attrib.items() if key != "GSTIN")
            for r in records))

    def html_report(self):
        company = self.store.company(self.variables.get("SVCURRENTCOMPANY"))
        if same(self.id, "Trial Balance"):
            head, rows, total = ["Particulars", "Debit", "Credit"], [], [0.0, 0.0]
            for ledger in company.findall("LEDGER"):
                closing = number(balances(company, ledger, self.variables.get("SVTODATE"))["CLOSINGBALANCE"])
                if closing:
                    total[closing > 0] += abs(closing)
                    rows.append([object_name(ledger), "%.2f" % -closing if closing < 0 else "", "%.2f" % closing if closing > 0 else ""])
            stock = -sum(number(text(item, "OPENINGVALUE")) for item in company.findall("STOCKITEM"))
            if stock:
                total[0] += stock
                rows.insert(0, ["Opening Stock", "%.2f" % stock, ""])
            rows.append(["Grand Total", "%.2f" % total[0], "%.2f" % total[1]])
        elif same(self.id, "Day Book"):
            head = ["Date", "Particulars", "Vch Type", "Vch No.", "Amount"]
            rows = [[text(v, "DATE"), text(v, "PARTYLEDGERNAME") or next((text(e, "LEDGERNAME") for e in v.iter() if text(e, "LEDGERNAME")), ""),
                     text(v, "VOUCHERTYPENAME"), text(v, "VOUCHERNUMBER"),
                     "%.2f" % sum(max(number(text(e, "AMOUNT")), 0) for e in v.iter() if text(e, "LEDGERNAME"))]
                    for v in self.period_vouchers(company)]
        else:
            raise TallyError("Report '%s' does not exist." % self.id)
        cells = lambda tag, values: "<tr>%s</tr>" % "".join("<%s>%s</%s>" % (tag, escape(v), tag) for v in values)
        title = escape("%s - %s" % (company.get("NAME"), self.id))
        return "<html><head></head><body><h3>%s</h3><table border=\"1\">%s%s</table></body></html>" % (
            title, cells("th", head), "".join(cells("td", row) for row in rows))

    def import_data(self):
        counts = {"CREATED": 0, "ALTERED": 0, "DELETED": 0, "ERRORS": 0}
        errors = []
        try:
            company = self.store.company(self.variables.get("SVCURRENTCOMPANY"))
        except TallyError as error:
            company, errors = None, [str(error)]
        for message in (self.root.iter("TALLYMESSAGE") if company is not None else []):
            for obj in message:
                try:
                    counts[self.apply(company, obj)] += 1
                except TallyError as error:
                    counts["ERRORS"] += 1
                    errors.append(str(error))
        return ("<RESPONSE>%s<LASTVCHID>0</LASTVCHID><LASTMID>0</LASTMID><COMBINED>0</COMBINED><IGNORED>0</IGNORED>"
                "<CANCELLED>0</CANCELLED><EXCEPTIONS>0</EXCEPTIONS>%s</RESPONSE>" % (
                    "".join("<%s>%d</%s>" % (key, value, key) for key, value in counts.items()),
                    "".join("<LINEERROR>%s</LINEERROR>" % escape(error) for error in errors)))

    def apply(self, company, obj):
        action = (obj.get("ACTION") or "").lower()
        name = object_name(obj)
        if obj.tag == "VOUCHER":
            wanted = [(tag, text(obj, tag) or obj.get(tag)) for tag in ("MASTERID", "GUID")]
            name, matches = "with master ID %s" % (wanted[0][1] or wanted[1][1] or ""), any
            if not (wanted[0][1] or wanted[1][1]) and same(obj.get("TAGNAME"), "Voucher Number"):
                wanted = [("VOUCHERNUMBER", obj.get("TAGVALUE")), ("VOUCHERTYPENAME", obj.get("VCHTYPE")), ("DATE", obj.get("DATE"))]
                name, matches = "'%s'" % obj.get("TAGVALUE"), all
            existing = [o for o in company.findall("VOUCHER") if action in ("alter", "delete") and matches(
                value and text(o, tag) == value.strip() for tag, value in wanted)]
        else:
            existing = [o for o in company.findall(obj.tag) if name and same(object_name(o), name)]
        if action == "delete":
            if not existing:
                raise TallyError("%s %s does not exist!" % (obj.tag.title(), name if obj.tag == "VOUCHER" else "'%s'" % name))
            company.remove(existing[0])
            return "DELETED"
        if action == "alter" and not existing:
            raise TallyError("%s %s does not exist!" % (obj.tag.title(), name if obj.tag == "VOUCHER" else "'%s'" % name))
        if action == "create" and existing:
            raise TallyError("%s '%s' already exists!" % (obj.tag.title(), name))
        if obj.tag == "VOUCHER":
            for element in obj.iter():
                wanted = VOUCHER_REFERENCES.get(element.tag)
                reference = (element.text or "").strip()
                if wanted and reference and not any(same(object_name(o), reference) for o in company.findall(wanted)):
                    raise TallyError("%s '%s' does not exist!" % (wanted.title().replace("Stockitem", "Stock Item"), reference))
        if obj.tag == "USER":
            self.check_role(company, text(obj, "USERROLE"))
        check_units(company, obj)
        stored = self.merged(existing[0], obj) if existing else ET.fromstring(ET.tostring(obj))
        stored.attrib.pop("ACTION", None)
        if obj.tag == "VOUCHER":
            self.store.identify(stored, existing[0] if existing else None)
        if existing:
            company.remove(existing[0])
        company.append(stored)
        return "ALTERED" if existing else "CREATED"

    @staticmethod
    def merged(existing, update):
        """Tally's alteration: the fields the import names replace the stored ones; the others stay."""
        result = ET.fromstring(ET.tostring(existing))
        for child in [c for c in result if c.tag in {u.tag for u in update}]:
            result.remove(child)
        result.extend(ET.fromstring(ET.tostring(update)))
        return result

    def check_role(self, company, role):
        if not same(role, "Owner") and not any(same(object_name(o), role) for o in company.findall("USERROLE")):
            raise TallyError("User Role '%s' does not exist!" % role)


def check_units(company, obj):
    """A stock item's BASEUNITS and a quantity's unit ("5 Box") must be units of the company."""
    for element in obj.iter():
        value = (element.text or "").strip()
        unit = value if element.tag == "BASEUNITS" else value.split(None, 1)[1] if element.tag in UNIT_QUANTITIES and " " in value else ""
        if unit and not any(same(object_name(u), unit) for u in company.findall("UNIT")):
            raise TallyError("Unit '%s' does not exist!" % unit)


def number(value):
    match = re.search(r"-?\d+(\.\d+)?", (value or "").replace(",", ""))
    return float(match.group()) if match else 0.0


def balances(company, obj, last):
    """Closing balance of a ledger, or closing quantity and average-cost value of a stock item,
    after the company's vouchers dated up to `last` (Tally's signs: Dr and inward value negative)."""
    entries = [e for v in company.findall("VOUCHER") if text(v, "DATE") <= (last or "99999999") for e in v.iter()]
    name = object_name(obj)
    if obj.tag == "LEDGER":
        return {"CLOSINGBALANCE": "%.2f" % (number(text(obj, "OPENINGBALANCE")) + sum(
            number(text(e, "AMOUNT")) for e in entries if same(text(e, "LEDGERNAME"), name)))}
    quantity, value = number(text(obj, "OPENINGBALANCE")), -number(text(obj, "OPENINGVALUE"))
    inward = [quantity, value]
    for entry in (e for e in entries if same(text(e, "STOCKITEMNAME"), name)):
        moved, amount = number(text(entry, "ACTUALQTY") or text(entry, "BILLEDQTY")), number(text(entry, "AMOUNT"))
        quantity += moved if amount < 0 else -moved
        if amount < 0:
            inward = [inward[0] + moved, inward[1] - amount]
    rate = inward[1] / inward[0] if inward[0] else 0.0
    return {"CLOSINGBALANCE": "%.2f %s" % (quantity, text(obj, "BASEUNITS")), "CLOSINGVALUE": "%.2f" % -(quantity * rate)}


class Handler(BaseHTTPRequestHandler):
    store = None

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8-sig", "replace")
        try:
            with self.store.lock:
                answer = Request(self.store, body).answer()
        except ET.ParseError:
            answer = "<RESPONSE>Unknown Request, cannot be processed</RESPONSE>"
        data = answer.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=int(os.environ.get("TALLY_PORT", "9000")))
    parser.add_argument("--seed", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "tally-seed.xml"))
    args = parser.parse_args()
    Handler.store = Store(args.seed)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("Tally stand-in listening on http://127.0.0.1:%d/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
