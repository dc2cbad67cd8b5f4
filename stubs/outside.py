#!/usr/bin/env python3
"""Stand-in for the outside services the program reads, on this namespace's loopback: the whois
service (TCP 43) and the web pages (HTTP 80): the public-IP check answers the caller's own
address, the country page answers the country of the address range. Both answer from ranges.txt."""
import http.server, ipaddress, os, socketserver, sys, threading

HERE = os.path.dirname(os.path.abspath(__file__))


def ranges():
    for line in open(os.path.join(HERE, "ranges.txt")):
        if line.strip() and not line.startswith("#"):
            first, last, country, asn, name = line.split(None, 4)
            yield ipaddress.ip_address(first), ipaddress.ip_address(last), country, asn, name.strip()


def find(ip):
    try:
        ip = ipaddress.ip_address(ip.strip())
    except ValueError:
        return None
    return next((r for r in ranges() if r[0] <= ip <= r[1]), None)


class Whois(socketserver.StreamRequestHandler):
    def handle(self):
        ip = self.rfile.readline().decode("ascii", "replace").strip().split()[-1:] or [""]
        r = find(ip[0])
        if r:
            text = (f"NetRange:       {r[0]} - {r[1]}\nNetName:        {r[4].split()[0].upper()}\n"
                    f"OriginAS:       AS{r[3]}\nOrgName:        {r[4]}\nCountry:        {r[2]}\n")
        else:
            text = f"No match found for {ip[0]}.\n"
        self.wfile.write(text.replace("\n", "\r\n").encode())


class Web(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        if host == "checkip.dyndns.org":
            body = ("<html><head><title>Current IP Check</title></head><body>Current IP Address: "
                    f"{self.client_address[0]}</body></html>")
        else:
            r = find(self.path.strip("/").split("/")[-1])
            body = r[2] if r else "XX"
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    host = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
    whois = Server((host, 43), Whois)
    threading.Thread(target=whois.serve_forever, daemon=True).start()
    Server((host, 80), Web).serve_forever()
