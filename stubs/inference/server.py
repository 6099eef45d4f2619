#!/usr/bin/env python3
"""Stand-in for the model server (mlx_lm.server running gpt-oss) that the AI API calls.

OpenAI-compatible: GET /v1/models, POST /v1/chat/completions (streamed as SSE or not).
Output is raw Harmony text in delta.content / message.content, derived from the request:
- last message is a tool result: a final answer saying what the result says;
- last user message names a tool declared in the developer message: a commentary preamble,
  then a call `to=functions.NAME` with JSON args (a JSON object in the message, else the
  text after the tool's name for its first parameter);
- otherwise a final answer about the user's words;
- a non-streamed request (the summary fold) gets a shortened account of the messages sent.
Output stops before the first of the request's `stop` strings, as mlx_lm.server does.
Usage: server.py [port]   (default VELTETRA_INFERENCE_PORT or 8880), listens on 127.0.0.1.
"""
import json, os, re, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

models = {"gpt-oss-20b"}  # grows with the model names requests use


def tools_of(messages):
    """{name: [param, ...]} from the TypeScript-style declarations in the developer message, which the
    gpt-oss chat template reads from the first message only."""
    dev = messages[0].get("content") or "" if messages and messages[0].get("role") in ("developer", "system") else ""
    tools = {}
    for name, params in re.findall(r"type (\w+) = (?:\(\) => any;|\(_: \{\n(.*?)\n    \}\) => any;)", dev, re.S):
        tools[name] = re.findall(r"^\s+(\w+)\??: ", params, re.M)
    return tools


def describe(content):
    try:
        value = json.loads(content)
    except ValueError:
        return content.strip()
    if isinstance(value, dict):
        return ", ".join(f"{k} is {describe(json.dumps(v)) if isinstance(v, (dict, list)) else v}" for k, v in value.items())
    return str(value)


def harmony(messages):
    last = messages[-1] if messages else {"role": "user", "content": ""}
    if last.get("role") == "tool":
        name, said = last.get("name", "the tool"), describe(last.get("content") or "")
        return (f"<|channel|>analysis<|message|>The {name} result came back; summarise it.<|end|>"
                f"<|start|>assistant<|channel|>final<|message|>{name} says: {said}<|return|>")
    text = (last.get("content") or "").strip()
    tools = tools_of(messages)
    named = sorted((t for t in tools if t in text), key=len, reverse=True)
    if named:
        name = named[0]
        brace = text.find("{")
        if brace >= 0:
            args = json.loads(text[brace:text.rfind("}") + 1])
        else:
            rest = text[text.index(name) + len(name):].strip(" :,-")
            args = {tools[name][0]: rest} if tools[name] and rest else {}
        return (f"<|channel|>analysis<|message|>The user asks for {name}.<|end|>"
                f"<|start|>assistant<|channel|>commentary<|message|>I'll call {name} now.<|end|>"
                f"<|start|>assistant<|channel|>commentary to=functions.{name} <|constrain|>json<|message|>{json.dumps(args)}<|call|>")
    words = len(text.split())
    return (f"<|channel|>analysis<|message|>The user wrote {words} words; answer briefly.<|end|>"
            f"<|start|>assistant<|channel|>final<|message|>You said: \"{text}\" ({words} words). How can I help further?<|return|>")


def summary(messages):
    prompt = messages[-1].get("content", "") if messages else ""
    lines = [l for l in prompt.partition("New messages: ")[2].splitlines() if l.startswith("[")]
    short = "; ".join(l if len(l) <= 60 else l[:57] + "..." for l in lines)
    return (f"<|channel|>analysis<|message|>Summarise {len(lines)} messages.<|end|>"
            f"<|start|>assistant<|channel|>final<|message|>Earlier: {short}<|return|>")


def cut(text, stops):
    ends = [text.find(s) for s in stops or [] if s and s in text]
    return text[:min(ends)] if ends else text


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, obj):
        body = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/health":
            return self.reply(200, {"status": "ok"})
        if self.path == "/v1/models":
            return self.reply(200, {"object": "list", "data": [{"id": m, "object": "model", "created": 0} for m in sorted(models)]})
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        if self.path != "/v1/chat/completions":
            return self.reply(404, {"error": "not found"})
        req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        model, messages = req.get("model", "gpt-oss-20b"), req.get("messages", [])
        models.add(model)
        if not 0 < req.get("top_p", 1) <= 1:
            return self.reply(400, {"error": "top_p must be at most 1"})
        made = int(time.time())
        if not req.get("stream"):
            content = cut(summary(messages), req.get("stop"))
            return self.reply(200, {"id": f"chatcmpl-{made}", "object": "chat.completion", "created": made, "model": model,
                                    "choices": [{"index": 0, "message": {"role": "assistant", "content": content}, "finish_reason": "stop"}]})
        content = cut(harmony(messages), req.get("stop"))
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True
        try:
            for i in range(0, len(content), 7):
                self.event({"content": content[i:i + 7]}, None, model, made)
            self.event({}, "stop", model, made)
            self.wfile.write(b"data: [DONE]\n\n")
        except (BrokenPipeError, ConnectionResetError):
            pass  # the client stopped reading

    def event(self, delta, finish, model, made):
        chunk = {"id": f"chatcmpl-{made}", "object": "chat.completion.chunk", "created": made, "model": model,
                 "choices": [{"index": 0, "delta": delta, "finish_reason": finish}]}
        self.wfile.write(f"data: {json.dumps(chunk)}\n\n".encode())
        self.wfile.flush()

    def log_message(self, fmt, *args):
        sys.stderr.write("[inference-stub] " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else int(os.environ.get("VELTETRA_INFERENCE_PORT", "8880"))
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
