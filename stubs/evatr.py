"""Stand-in for the German federal tax office's VAT ID confirmation service (XML-RPC, method
evatrRPC), for running UID.Check on this machine. It answers from a small register of its own.
Usage: python3 stubs/evatr.py PORT   (0 picks a free port; the address is printed on start)"""
import sys
from datetime import date, datetime
from xml.sax.saxutils import escape
from xmlrpc.server import SimpleXMLRPCServer

DAY = "%d.%m.%Y"
EU = "AT BE BG CY CZ DE DK EE EL ES FI FR HR HU IE IT LT LU LV MT NL PL PT RO SE SI SK".split()
# foreign VAT ID: company name, place, postcode, street (None: not supplied), valid from, valid to
REGISTER = {
    "ATU12345678": ("Alpen Handel GmbH", "Wien", "1010", "Ringstrasse 1", date(2000, 1, 1), None),
    "DK12345678": ("Nordsee ApS", "Aarhus", "8000", None, date(2005, 3, 1), None),
    "FR12345678901": ("Soleil SARL", "Lyon", "69001", "Rue de la Paix 2", date(2099, 1, 1), None),
    "NL123456789B01": ("Tulp BV", "Utrecht", "3511", "Oudegracht 3", date(2001, 1, 1), date(2015, 12, 31)),
}


def evatrRPC(UstId_1, UstId_2, Firmenname, Ort, PLZ, Strasse, Druck):
    now = datetime.now()
    entry = REGISTER.get(UstId_2)
    ab = bis = ""
    erg = ["", "", "", ""]
    if not UstId_1 or not UstId_2:
        code = 215
    elif not (UstId_1[:2] == "DE" and len(UstId_1) == 11 and UstId_1[2:].isdigit()):
        code = 214
    elif UstId_2[:2] == "DE":
        code = 213
    elif UstId_2[:2] not in EU:
        code = 212
    elif not UstId_2.isalnum():
        code = 211
    elif entry is None:
        code = 201
    else:
        start, end = entry[4], entry[5]
        if start > now.date():
            code, ab = 203, start.strftime(DAY)
        elif end is not None and end < now.date():
            code, ab, bis = 204, start.strftime(DAY), end.strftime(DAY)
        else:
            code = 200
        for i, asked in enumerate(v.strip().lower() for v in (Firmenname, Ort, PLZ, Strasse)):
            erg[i] = "C" if not asked else "D" if entry[i] is None else "A" if asked == entry[i].lower() else "B"
    fields = [("UstId_1", UstId_1), ("ErrorCode", str(code)), ("UstId_2", UstId_2), ("Druck", Druck),
              ("Erg_PLZ", erg[2]), ("Ort", Ort), ("Datum", now.strftime(DAY)), ("PLZ", PLZ),
              ("Erg_Ort", erg[1]), ("Uhrzeit", now.strftime("%H:%M:%S")), ("Erg_Name", erg[0]),
              ("Gueltig_ab", ab), ("Gueltig_bis", bis), ("Strasse", Strasse), ("Firmenname", Firmenname),
              ("Erg_Str", erg[3])]
    return "<params>%s</params>" % "".join(
        "<param><value><array><data><value><string>%s</string></value><value><string>%s</string></value>"
        "</data></array></value></param>" % (name, escape(value)) for name, value in fields)


if __name__ == "__main__":
    server = SimpleXMLRPCServer(("127.0.0.1", int(sys.argv[1])))
    server.register_function(evatrRPC)
    print("http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    server.serve_forever()
