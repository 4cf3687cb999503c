#!/usr/bin/env python3
# SUBSTITUTO do serviço WHIP (não é o serviço de verdade), para o ffmpeg substituto mandar a transmissão.
#   https no loopback (certificado feito na partida): guarda cada transmissão mandada por POST em
#   <pasta>/<caminho>.ts, com o caminho do endereço ('/' vira '_');
#   http no loopback: <caminho>/lifecycle responde {"live":true} enquanto aquela transmissão chega, senão {"live":false}.
# Uso: servico.py <pasta> [porto https, 8443] [porto http, 8080]
import json, os, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

pasta = sys.argv[1]
https = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
http = int(sys.argv[3]) if len(sys.argv) > 3 else 8080
chegando = {}  # caminho -> hora do último pedaço


def nome(caminho):
    return caminho.split('?')[0].strip('/').replace('/', '_')


class Recebe(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        c = nome(self.path)
        chegando[c] = time.time()
        try:
            with open(os.path.join(pasta, c + '.ts'), 'wb') as f:
                if 'chunked' in self.headers.get('Transfer-Encoding', ''):
                    while True:
                        n = int(self.rfile.readline().split(b';')[0], 16)
                        f.write(self.rfile.read(n))
                        self.rfile.readline()
                        f.flush()
                        chegando[c] = time.time()
                        if n == 0: break
                else:
                    f.write(self.rfile.read(int(self.headers.get('Content-Length', 0))))
        finally:
            chegando.pop(c, None)
        self.send_response(201)
        self.send_header('Content-Length', '0')
        self.end_headers()


class Estado(BaseHTTPRequestHandler):
    def do_GET(self):
        c = self.path.split('?')[0]
        if not c.endswith('/lifecycle'):
            self.send_error(404)
            return
        t = chegando.get(nome(c[:-len('/lifecycle')]))
        b = json.dumps({'live': t is not None and time.time() - t < 5}, separators=(',', ':')).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(b)))
        self.end_headers()
        self.wfile.write(b)


os.makedirs(pasta, exist_ok=True)
d = tempfile.mkdtemp()
subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '2', '-subj', '/CN=127.0.0.1',
                '-keyout', d + '/chave.pem', '-out', d + '/cert.pem'], check=True, capture_output=True)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(d + '/cert.pem', d + '/chave.pem')
s = ThreadingHTTPServer(('127.0.0.1', https), Recebe)
s.socket = ctx.wrap_socket(s.socket, server_side=True)
threading.Thread(target=s.serve_forever, daemon=True).start()
print('whip: https://127.0.0.1:%d/  estado: http://127.0.0.1:%d/' % (https, http), flush=True)
ThreadingHTTPServer(('127.0.0.1', http), Estado).serve_forever()
