#!/usr/bin/env python3
"""Stand-in for the game server (stubs/, not the real server): accepts TCP connections on the
ServerHost, AuthPort and GamePort of the launcher settings file given as its argument, and closes
them at once. That is all the launcher's server status asks of it."""
import json
import socket
import sys
import threading

settings = json.load(open(sys.argv[1], encoding="utf-8-sig"))


def serve(server):
    while True:
        connection, _ = server.accept()
        connection.close()


servers = [socket.create_server((settings["ServerHost"], settings[key])) for key in ("AuthPort", "GamePort")]
for server in servers:
    threading.Thread(target=serve, args=(server,), daemon=True).start()
print("game server stand-in listening on", settings["ServerHost"], settings["AuthPort"], settings["GamePort"], flush=True)
threading.Event().wait()
