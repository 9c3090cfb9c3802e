# Stands in for the currency-rates server that Calca's CurrencyData (src/Currency.cs) downloads
# from FixerUrl. Any GET answers with a rates document in the JSON shape UpdateWithFixer reads
# ({"base":"USD","rates":{"EUR":0.8,...}}), the rates per US dollar read from rates.txt beside this file.
# Start: python3 rates_server.py PORT   (binds 127.0.0.1; port 0 picks a free one; prints its URL when listening)
# Then: CALCA_CURRENCY_URL=http://127.0.0.1:PORT/latest?base=USD
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def read_rates():
    rates = {}
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "rates.txt"), encoding="utf-8") as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                code, rate = line.split()
                rates[code.upper()] = float(rate)
    return rates


RATES = read_rates()


class RatesHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        document = json.dumps({"base": "USD", "rates": RATES}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(document)))
        self.end_headers()
        self.wfile.write(document)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), RatesHandler)
print("http://127.0.0.1:%d/latest?base=USD" % server.server_port, flush=True)
server.serve_forever()
