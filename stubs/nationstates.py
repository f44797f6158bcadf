# Stand-in for the NationStates site's nation API, for runs and tests here, where the site can't be reached.
# Usage: python3 stubs/nationstates.py PORT NATIONS_FILE
# NATIONS_FILE holds one nation a line: its name (underscores for spaces) and its census score. It is read
# anew on each request, so changing a score there stands for that nation's update.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit, parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        name = parse_qs(url.query).get("nation", [""])[0].lower()
        with open(sys.argv[2]) as nations:
            scores = {line.split()[0].lower(): line.split()[1] for line in nations if line.strip()}
        if url.path != "/cgi-bin/api.cgi" or name not in scores:
            self.send_error(404)
            return
        body = '<NATION id="%s">\n<CENSUS>\n<SCALE id="65"><SCORE>%s</SCORE></SCALE>\n</CENSUS>\n</NATION>\n' % (name, scores[name])
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.end_headers()
        self.wfile.write(body.encode())

    def log_request(self, code="-", size="-"):
        sys.stderr.write("%s %s User-Agent: %s\n" % (code, self.path, self.headers.get("User-Agent")))


server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
sys.stderr.write("serving on 127.0.0.1:%s\n" % sys.argv[1])
server.serve_forever()
