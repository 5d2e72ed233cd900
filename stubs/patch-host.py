# Stand-in for the patch host: serves a host folder, as Publisher writes it, over HTTPS on 127.0.0.1.
# usage: python3 stubs/patch-host.py <host folder> <port> <certificate> <private key>
import functools, http.server, ssl, sys

folder, port, cert, key = sys.argv[1], int(sys.argv[2]), sys.argv[3], sys.argv[4]
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
