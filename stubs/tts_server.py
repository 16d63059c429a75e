# Stand-in for Google Translate's text-to-speech service (translate_tts), reached through http_proxy.
# Speaks q with espeak-ng in the voice of tl and answers with the speech as MP3, encoded by lame.
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if not url.path.endswith("/translate_tts"):
            self.send_error(404)
            return
        query = parse_qs(url.query, keep_blank_values=True)
        text = query.get("q", [""])[0]
        voice = query.get("tl", ["en"])[0]
        wav = subprocess.run(["espeak-ng", "-v", voice, "--stdout"], input=text.encode(),
                             capture_output=True, check=True).stdout
        mp3 = subprocess.run(["lame", "--quiet", "-", "-"], input=wav,
                             capture_output=True, check=True).stdout
        self.send_response(200)
        self.send_header("Content-Type", "audio/mpeg")
        self.send_header("Content-Length", str(len(mp3)))
        self.end_headers()
        self.wfile.write(mp3)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
