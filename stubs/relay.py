#!/usr/bin/env python3
"""Stand-in for the ZalnoVo relay server (the real one is not part of this project).

Frames are a 4-byte little-endian length and that many bytes. A client's first frame is
{"op":"host","device":D,"token":T,...}: it gets the 9-character ID kept for D in the data file
(a known device with another token is refused), then waits. An operator's first frame is
{"op":"connect","id":ID}: it gets "OK", the waiting client gets "PAIRED", and from then on the
relay forwards the bytes both ways until one side closes.
Use: python3 stubs/relay.py [--port 7400] [--data stubs/relay-devices.json]
"""
import argparse, json, os, random, socket, struct, threading

lock = threading.Lock()
waiting = {}


def read_frame(conn):
    head = conn.recv(4, socket.MSG_WAITALL)
    if len(head) < 4:
        raise EOFError()
    size = struct.unpack('<i', head)[0]
    data = conn.recv(size, socket.MSG_WAITALL) if size else b''
    if len(data) < size:
        raise EOFError()
    return data


def send_frame(conn, data):
    conn.sendall(struct.pack('<i', len(data)) + data)


def pipe(source, target):
    try:
        while True:
            data = source.recv(65536)
            if not data:
                break
            target.sendall(data)
    except OSError:
        pass
    for conn in (source, target):
        try:
            conn.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass


def register(conn, hello, path):
    with lock:
        devices = json.load(open(path)) if os.path.exists(path) else {}
        known = devices.get(hello['device'])
        if known and known['token'] != hello['token']:
            send_frame(conn, 'Cihaz kimliği bu sunucuda başka bir anahtarla kayıtlı.'.encode())
            conn.close()
            return
        if not known:
            taken = {d['id'] for d in devices.values()}
            new_id = '%09d' % random.randrange(10 ** 9)
            while new_id in taken:
                new_id = '%09d' % random.randrange(10 ** 9)
            known = {'token': hello['token'], 'id': new_id}
            devices[hello['device']] = known
            with open(path + '.tmp', 'w') as f:
                json.dump(devices, f)
            os.replace(path + '.tmp', path)
        old = waiting.pop(known['id'], None)
        waiting[known['id']] = conn
    if old:
        old.close()
    send_frame(conn, known['id'].encode())


def connect(conn, hello):
    with lock:
        host = waiting.pop(str(hello.get('id')), None)
    if not host:
        send_frame(conn, 'Bu ID ile bekleyen cihaz yok.'.encode())
        conn.close()
        return
    send_frame(host, b'PAIRED')
    send_frame(conn, b'OK')
    threading.Thread(target=pipe, args=(host, conn), daemon=True).start()
    pipe(conn, host)


def serve(conn, path):
    try:
        hello = json.loads(read_frame(conn))
        if hello.get('op') == 'host':
            register(conn, hello, path)
        elif hello.get('op') == 'connect':
            connect(conn, hello)
        else:
            conn.close()
    except (OSError, EOFError, ValueError, KeyError):
        conn.close()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=7400)
    parser.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'relay-devices.json'))
    args = parser.parse_args()
    server = socket.create_server(('127.0.0.1', args.port))
    print('relay stand-in on 127.0.0.1:%d' % args.port, flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn, args.data), daemon=True).start()


if __name__ == '__main__':
    main()
