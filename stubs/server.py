#!/usr/bin/env python3
"""Stand-in for Bitbucket Cloud, Jira Cloud and the TEA Jenkins, for trying tea-deploy on this machine.

Serves on 127.0.0.1 at the port given (default 8765) exactly the endpoints tea-deploy's clients
call, from stubs/data.json (or the file given second). Not the real services: Bitbucket answers
from the data file, Jira keeps created issues and links in memory, and Jenkins is a plain stand-in
whose triggered builds run for one poll and then succeed (the Create Tag job then adds its Release
tag to the Bitbucket repo its Repository names). Every call needs the data file's basic-auth
credentials for that service, else 401. Standard library only.

    python3 stubs/server.py 8765
"""
import base64, json, os, re, sys
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
DATA = json.load(open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")))
NOW = datetime.now(timezone.utc)
WORKSPACE = "examplehub"


def ago(days):
    return (NOW - timedelta(days=days)).isoformat()


REPOS = {r["slug"]: r for r in DATA["repos"]}
for repo in REPOS.values():
    repo["updated_on"] = ago(repo.pop("updatedDaysAgo"))
    for tag in repo["tags"]:
        tag["date"] = ago(tag.pop("daysAgo"))
JOBS = {j["name"]: j for j in DATA["jenkins"]["jobs"]}
ISSUES, LINKS, QUEUE, BUILDS = [], [], {}, {}  # BUILDS: (job, number) -> polls so far and parameters


def page(values, query, base):
    """Bitbucket paging: pagelen and page, with "next" while more remain."""
    size = int(query.get("pagelen", ["10"])[0])
    number = int(query.get("page", ["1"])[0])
    body = {"values": values[(number - 1) * size:number * size], "page": number, "pagelen": size, "size": len(values)}
    if number * size < len(values):
        query = {**query, "page": [str(number + 1)]}
        body["next"] = base + "?" + "&".join(f"{k}={quote(v[0])}" for k, v in query.items())
    return body


class Handler(BaseHTTPRequestHandler):
    def service(self, path):
        return "bitbucket" if path.startswith("/2.0/") else "jira" if path.startswith("/rest/") else "jenkins"

    def authorized(self, path):
        expected = DATA["credentials"][self.service(path)]
        header = self.headers.get("Authorization", "")
        if not header.startswith("Basic "):
            return False
        user, _, password = base64.b64decode(header[6:]).decode().partition(":")
        return user == expected["user"] and password == expected["password"]

    def send(self, status, body=None, content_type="application/json", headers=()):
        data = b"" if body is None else (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self, method):
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query)
        if not self.authorized(path):
            return self.send(401, {"error": "unauthorized"}, headers=[("WWW-Authenticate", 'Basic realm="stub"')])
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode() if length else ""
        handler = getattr(self, self.service(path))
        result = handler(method, path, query, body)
        return self.send(*result) if result else self.send(404, {"error": "not found"})

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def base(self):
        return f"http://{self.headers.get('Host', f'127.0.0.1:{PORT}')}"

    # ── Bitbucket Cloud REST 2.0 ──────────────────────────────────────
    def bitbucket(self, method, path, query, body):
        if method == "GET" and path == f"/2.0/repositories/{WORKSPACE}":
            values = [{"slug": r["slug"], "name": r["name"], "updated_on": r["updated_on"],
                       "mainbranch": {"name": r["mainbranch"]}} for r in REPOS.values()]
            return 200, page(values, query, self.base() + path)
        m = re.fullmatch(rf"/2\.0/repositories/{WORKSPACE}/([^/]+)/refs/tags", path)
        if method == "GET" and m and m.group(1) in REPOS:
            tags = REPOS[m.group(1)]["tags"]
            q = re.fullmatch(r'name ~ "(.*)"', query.get("q", ['name ~ ""'])[0])
            if q is None:
                return 400, {"error": "unsupported q"}
            tags = [t for t in tags if q.group(1).lower() in t["name"].lower()]
            if query.get("sort", [""])[0] == "-target.date":
                tags = sorted(tags, key=lambda t: t["date"], reverse=True)
            values = [{"name": t["name"], "message": t.get("message"),
                       "target": {"hash": t["hash"], "date": t["date"]}} for t in tags]
            return 200, page(values, query, self.base() + path)
        return None

    # ── Jira Cloud REST v3 ────────────────────────────────────────────
    def jira(self, method, path, query, body):
        if method == "GET" and path == "/rest/api/3/myself":
            return 200, {"accountId": DATA["jiraAccountId"], "emailAddress": DATA["credentials"]["jira"]["user"]}
        if method == "POST" and path == "/rest/api/3/issue":
            fields = json.loads(body).get("fields", {})
            missing = [f for f in ("project", "issuetype", "summary", "description") if f not in fields]
            if missing:
                return 400, {"errors": {f: "required" for f in missing}}
            issue_id = str(10000 + len(ISSUES) + 1)
            key = f"{fields['project']['key']}-{len(ISSUES) + 1}"
            ISSUES.append({"id": issue_id, "key": key, "fields": fields})
            return 201, {"id": issue_id, "key": key, "self": f"{self.base()}/rest/api/3/issue/{issue_id}"}
        if method == "POST" and path == "/rest/api/3/issueLink":
            link = json.loads(body)
            keys = {i["key"] for i in ISSUES}
            if link["inwardIssue"]["key"] not in keys or link["outwardIssue"]["key"] not in keys:
                return 404, {"errorMessages": ["Issue does not exist"]}
            LINKS.append(link)
            return 201, ""
        if method == "GET" and path == "/rest/api/3/search/jql":
            m = re.fullmatch(r'project = (\w+) AND issuetype = (\d+) AND cf\[11067\] ~ "([^"]*)" ORDER BY created DESC',
                             query.get("jql", [""])[0])
            if m is None:
                return 400, {"errorMessages": ["unsupported JQL"]}
            project, type_id, slug = m.groups()
            found = [i for i in reversed(ISSUES) if i["key"].startswith(project + "-")
                     and i["fields"]["issuetype"].get("id") == type_id
                     and slug.lower() in str(i["fields"].get("customfield_11067", "")).lower()]
            wanted = query.get("fields", [""])[0].split(",")
            limit = int(query.get("maxResults", ["50"])[0])
            return 200, {"issues": [{"id": i["id"], "key": i["key"],
                                     "fields": {f: i["fields"].get(f) for f in wanted if f}} for i in found[:limit]]}
        return None

    # ── Jenkins remote API (plain stand-in) ───────────────────────────
    def jenkins(self, method, path, query, body):
        if method == "GET" and path == "/api/json":
            return 200, {"jobs": [{"name": name} for name in JOBS]}
        m = re.fullmatch(r"/queue/item/(\d+)/api/json", path)
        if method == "GET" and m and int(m.group(1)) in QUEUE:
            return 200, {"id": int(m.group(1)), "executable": {"number": QUEUE[int(m.group(1))]}}
        m = re.fullmatch(r"/job/([^/]+)/(.*)", path)
        if not m or m.group(1) not in JOBS:
            return None
        job, rest = JOBS[m.group(1)], m.group(2)
        if method == "GET" and rest == "lastBuild/api/json" and job.get("lastBuild"):
            return 200, {"number": job["lastBuild"], "actions": [{"remoteUrls": job.get("remoteUrls", [])}]}
        ws = re.fullmatch(r"ws/(.+)/\*plain\*", rest)
        if method == "GET" and ws and ws.group(1) in job.get("workspace", {}):
            return 200, "".join(n + "\n" for n in job["workspace"][ws.group(1)]), "text/plain"
        if method == "POST" and rest == "buildWithParameters":
            job["lastBuild"] = job.get("lastBuild", 0) + 1
            BUILDS[(job["name"], job["lastBuild"])] = {"polls": 0, "params": {k: v[0] for k, v in parse_qs(body).items()}}
            item = len(QUEUE) + 1
            QUEUE[item] = job["lastBuild"]
            return 201, "", "text/plain", [("Location", f"{self.base()}/queue/item/{item}/")]
        build = re.fullmatch(r"(\d+)/api/json", rest)
        if method == "GET" and build and (job["name"], int(build.group(1))) in BUILDS:
            run = BUILDS[(job["name"], int(build.group(1)))]
            run["polls"] += 1
            if run["polls"] == 1:
                return 200, {"number": int(build.group(1)), "building": True, "result": None}
            if run["polls"] == 2 and job["name"] == "Create Tag (Git) MultiApps":
                add_tag(run["params"])
            return 200, {"number": int(build.group(1)), "building": False, "result": "SUCCESS"}
        return None


def add_tag(params):
    """What the Create Tag job does: push the Release tag to the repo named by Repository."""
    repo = REPOS.get(params.get("Repository", ""))
    if repo and not any(t["name"] == params.get("Release") for t in repo["tags"]):
        repo["tags"].append({"name": params["Release"], "hash": base64.b16encode(params["Release"].encode()).decode().lower()[:40],
                             "date": datetime.now(timezone.utc).isoformat(), "message": f"Tagged from {params.get('Branch')}"})


if __name__ == "__main__":
    print(f"stub Bitbucket/Jira/Jenkins on http://127.0.0.1:{PORT}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
