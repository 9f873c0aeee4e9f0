#!/usr/bin/env python3
"""Stand-in for the translation services aisrt talks to (OpenAI, Anthropic, Gemini, xAI, Ollama
and any OpenAI-compatible host). It is not a language model: it speaks their request and response
formats and answers every ===END_BLOCK=== segment of a request with a visibly marked copy of it,
"[<target language>] <text>", so a run can be followed end to end on this machine.

  python3 stubs/translation_server.py [--port 8765] [--models a,b]

Paths it answers, under any prefix (so one server serves every provider's base URL):
  POST .../chat/completions           OpenAI chat completions (OpenAI, xAI, Ollama, compatible hosts)
  POST .../messages                   Anthropic messages
  POST .../models/<model>:generateContent   Gemini
  GET  .../models, .../models/<id>, .../api/tags   model listings and lookups
A base URL with "/status/<code>" in it answers that HTTP status with an error body instead, for
example http://127.0.0.1:8765/status/429/v1. Besides translations it answers the requests the
program builds on the same format: language detection (a code guessed from common words),
condensing ("[N] text" entries cut to N characters) and images (one line per image, naming its
size).
"""
import argparse
import base64
import json
import re
import struct
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DELIMITER = "===END_BLOCK==="
STOPWORDS = {
    "en": "the and you is are what this that have not with",
    "fr": "le la les et vous est sont je ne pas une des que",
    "de": "der die das und ist nicht ich sie ein eine mit",
    "es": "el los las y es son que no una por con para",
}
MODELS = []


def tokens(text):
    return max(1, len(text) // 4)


def target_language(prompts):
    for prompt in prompts:
        match = re.search(r"\bto ([A-Z][\w()\- ]*?)[.,:\n]", prompt)
        if match:
            return match.group(1)
    return "translated"


def detect_language(text):
    words = re.findall(r"\w+", text.lower())
    scores = {code: sum(w in STOPWORDS[code].split() for w in words) for code in STOPWORDS}
    return max(scores, key=scores.get) if any(scores.values()) else "en"


def segments(user_prompt):
    """The texts of a delimiter batch: the instruction and the first text share the first part."""
    parts = [p.strip("\n") for p in re.split(r"^" + DELIMITER + r"$", user_prompt, flags=re.M)]
    parts = [p for p in parts if p.strip()]
    if parts:
        parts[0] = parts[0].split("\n")[-1]
    return parts


def answer(system, user, images):
    """The reply text the model would give for one request."""
    if images:
        return "\n".join(f"[image {i + 1}: {w}x{h}]\n{DELIMITER}" for i, (w, h) in enumerate(images))
    texts = segments(user)
    if "identify the language" in system.lower() or "what language" in user.lower():
        # The sample is every line after the instruction, not only the last one.
        return detect_language(user.split("\n", 1)[-1]) + "\n" + DELIMITER
    replies = []
    for text in texts:
        condense = re.match(r"^\[(\d+)\]\s*(.*)$", text)
        if condense:
            limit, body = int(condense.group(1)), condense.group(2)
            replies.append(body if len(body) <= limit else body[:limit].rsplit(" ", 1)[0])
        else:
            replies.append(f"[{target_language([system, user])}] {text}")
    return "".join(f"{reply}\n{DELIMITER}\n" for reply in replies)


def png_size(data):
    raw = base64.b64decode(data)
    return struct.unpack(">II", raw[16:24]) if raw[:8] == b"\x89PNG\r\n\x1a\n" else (0, 0)


def parts_of(content):
    """Text and image sizes from an OpenAI or Anthropic message content (a string or a list)."""
    if isinstance(content, str):
        return content, []
    text, images = "", []
    for part in content:
        if part.get("type") == "text":
            text += part["text"]
        elif part.get("type") == "image_url":
            images.append(png_size(part["image_url"]["url"].split(",", 1)[1]))
        elif part.get("type") == "image":
            images.append(png_size(part["source"]["data"]))
    return text, images


class Handler(BaseHTTPRequestHandler):
    # Keep-alive, as the program's HTTP client expects; with Nagle off the headers and the body,
    # written apart, don't wait for the client's delayed acknowledgement.
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True

    def send_json(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def failed(self):
        match = re.search(r"/status/(\d{3})(/|$)", self.path)
        if not match:
            return False
        status = int(match.group(1))
        self.send_json(status, {"type": "error", "error": {
            "message": f"stand-in error {status}", "type": "stand_in_error", "code": status,
            "status": "RESOURCE_EXHAUSTED" if status == 429 else "ERROR"}})
        return True

    def do_GET(self):
        if self.failed():
            return
        path = self.path.split("?")[0]
        if path.endswith("/api/tags"):
            self.send_json(200, {"models": [{"name": m, "model": m} for m in MODELS]})
        elif path.endswith("/models"):
            self.send_json(200, {"object": "list", "data": [{"id": m, "object": "model"} for m in MODELS],
                                 "models": [{"name": "models/" + m} for m in MODELS]})
        elif "/models/" in path:
            model = path.rsplit("/models/", 1)[1]
            self.send_json(200, {"id": model, "name": "models/" + model, "type": "model"})
        else:
            self.send_json(404, {"error": {"message": "unknown path " + path}})

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        body = json.loads(self.rfile.read(length) or b"{}")
        if self.failed():
            return
        path = self.path.split("?")[0]
        if path.endswith("/chat/completions"):
            messages = body.get("messages", [])
            system = "".join(parts_of(m["content"])[0] for m in messages if m["role"] == "system")
            user, images = parts_of(messages[-1]["content"])
            reply = answer(system, user, images)
            self.send_json(200, {"id": "stand-in", "object": "chat.completion", "model": body.get("model"),
                                 "choices": [{"index": 0, "finish_reason": "stop",
                                              "message": {"role": "assistant", "content": reply}}],
                                 "usage": {"prompt_tokens": tokens(system + user), "completion_tokens": tokens(reply)}})
        elif path.endswith("/messages"):
            system = body.get("system", "")
            system = system if isinstance(system, str) else "".join(p.get("text", "") for p in system)
            user, images = parts_of(body["messages"][-1]["content"])
            reply = answer(system, user, images)
            self.send_json(200, {"id": "stand-in", "type": "message", "role": "assistant", "model": body.get("model"),
                                 "content": [{"type": "text", "text": reply}], "stop_reason": "end_turn",
                                 "usage": {"input_tokens": tokens(system + user), "output_tokens": tokens(reply)}})
        elif path.endswith(":generateContent"):
            system = "".join(p.get("text", "") for p in body.get("systemInstruction", {}).get("parts", []))
            parts = body["contents"][-1]["parts"]
            user = "".join(p.get("text", "") for p in parts)
            images = [png_size((p.get("inlineData") or p.get("inline_data"))["data"])
                      for p in parts if "inlineData" in p or "inline_data" in p]
            reply = answer(system, user, images)
            self.send_json(200, {"candidates": [{"content": {"role": "model", "parts": [{"text": reply}]},
                                                 "finishReason": "STOP"}],
                                 "usageMetadata": {"promptTokenCount": tokens(system + user),
                                                   "candidatesTokenCount": tokens(reply)}})
        else:
            self.send_json(404, {"error": {"message": "unknown path " + path}})

    def log_message(self, format, *args):
        sys.stderr.write("stand-in: " + format % args + "\n")


def main():
    parser = argparse.ArgumentParser(description="Stand-in translation server for aisrt")
    parser.add_argument("--port", type=int, default=8765, help="0 picks a free port")
    parser.add_argument("--models", default="", help="comma-separated model names the listings report")
    args = parser.parse_args()
    MODELS.extend(m for m in args.models.split(",") if m)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
