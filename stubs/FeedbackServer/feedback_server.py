# Stand-in for the studio's feedback website, on loopback: python3 feedback_server.py PORT FOLDER
# POST /api/feedback with JSON {"message": ...} adds the message as one line to FOLDER/feedback.txt
# and answers {"received": true, "id": N}; a body that is not JSON or has no message gets 400.
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

class Feedback(BaseHTTPRequestHandler):
    def answer(self, code, value):
        body = json.dumps(value).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != "/api/feedback":
            return self.answer(404, {"error": "Not found."})
        try:
            message = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0)))).get("message")
        except (ValueError, AttributeError):
            message = None
        if not isinstance(message, str) or not message.strip():
            return self.answer(400, {"error": "A message is needed."})
        with open(os.path.join(sys.argv[2], "feedback.txt"), "a+", encoding="utf-8") as stored:
            stored.write(" ".join(message.split()) + "\n")
            stored.seek(0)
            count = len(stored.readlines())
        self.answer(200, {"received": True, "id": count})

    def do_GET(self):
        self.answer(404, {"error": "Not found."})

os.makedirs(sys.argv[2], exist_ok=True)
HTTPServer(("127.0.0.1", int(sys.argv[1])), Feedback).serve_forever()
