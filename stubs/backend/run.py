"""Stand-in for the T-Nesting server (backend/run.py), which is a separate program not in this
repository. Python 3 standard library only, and only what the native shell uses of the server:

  run.py --no-browser --port N   serve HTTP on 127.0.0.1:N; the data folder comes in TNEST_DATA
  GET /                          a page that shows the data folder and posts "ready" to the shell
  POST /api/v1/app/clean-exit    answer 200, then stop the server and exit 0
"""
import argparse
import html
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAGE = """<!doctype html>
<html lang="vi">
<head><meta charset="utf-8"><title>T-Nesting Studio (stand-in server)</title></head>
<body style="background:#090b10;color:#e8ecf2;font-family:sans-serif">
<h1>T-Nesting Studio</h1>
<p>Máy chủ thay thế đang chạy.</p>
<p>Thư mục dữ liệu: {data}</p>
<script>
window.addEventListener("load", function () {{
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage("ready");
}});
</script>
</body>
</html>
"""


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/":
            return self.send_error(404)
        self.answer("text/html; charset=utf-8", PAGE.format(data=html.escape(self.server.data)))

    def do_POST(self):
        if self.path != "/api/v1/app/clean-exit":
            return self.send_error(404)
        self.answer("application/json", '{"ok": true}')
        threading.Thread(target=self.server.shutdown).start()

    def answer(self, kind, text):
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--no-browser", action="store_true")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.data = os.path.abspath(os.environ.get("TNEST_DATA", "data"))
    os.makedirs(server.data, exist_ok=True)
    print("T-Nesting stand-in server on http://127.0.0.1:%d/ data %s" % (args.port, server.data), flush=True)
    server.serve_forever()
    server.server_close()


if __name__ == "__main__":
    main()
