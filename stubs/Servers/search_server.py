# Stands in for the Google search server that Calca's Searcher (src/Google/Searcher.cs) asks for a `?` line.
# GET /search?q=QUERY answers with a results page in the "vk_ans" shape that Searcher.ParseValue reads, holding the
# answer to QUERY from answers.txt beside this file; a query it has no answer for gets a page without an answer.
# Start: python3 search_server.py PORT   (binds 127.0.0.1; port 0 picks a free one; prints its URL when listening)
# Then: CALCA_SEARCH_URL=http://127.0.0.1:PORT/search
import html
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


def normalize(query):
    return " ".join(query.lower().split())


def read_answers():
    answers = {}
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "answers.txt"), encoding="utf-8") as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                query, answer = line.rstrip("\n").split("\t", 1)
                answers[normalize(query)] = answer.strip()
    return answers


ANSWERS = read_answers()


class SearchHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/search":
            self.send_error(404)
            return
        query = parse_qs(url.query).get("q", [""])[0]
        answer = ANSWERS.get(normalize(query))
        result = "<p>No answer found.</p>" if answer is None else '<div class="vk_ans">' + html.escape(answer) + "</div>"
        page = ('<!doctype html><html><head><meta charset="utf-8"><title>' + html.escape(query) + " - Search</title>"
                "</head><body>" + result + "</body></html>").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=UTF-8")
        self.send_header("Content-Length", str(len(page)))
        self.end_headers()
        self.wfile.write(page)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), SearchHandler)
print("http://127.0.0.1:%d/search" % server.server_port, flush=True)
server.serve_forever()
