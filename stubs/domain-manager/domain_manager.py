#!/usr/bin/env python3
"""Stand-in for the veltetra.me Domain Manager HTTP API that DomainManagerApiClient (008) calls.

Holds instances, subdomain registrations and their DNS records in memory and computes every
answer from them. Probes (connectivity verification) only go to loopback addresses.
Usage: python3 domain_manager.py [--port 8090] [--suffix veltetra.me] [--custom-domains-enabled]
Prints "listening on http://127.0.0.1:<port>/" once bound (use --port 0 for a free port).
"""
import argparse, datetime, ipaddress, json, re, socket, threading, urllib.parse, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LABEL = re.compile(r'^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$')
COOLDOWN = datetime.timedelta(days=1)
lock = threading.Lock()
instances = {}       # instance id -> {"type", "version"}
registrations = {}   # registration id -> {"instance", "subdomain", "ip", "created", "ipChanged", "labelChanged", "cname", "txt"}
reserved = {}        # subdomain -> instance id (generated, not yet registered)


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def iso(t):
    return t.isoformat().replace('+00:00', 'Z') if t else None


def instance_key(identity):
    """The instance id is the 3rd token of TYPE;Version;UniqueId, or the whole string."""
    parts = (identity or '').split(';')
    return parts[2] if len(parts) >= 3 else parts[0]


def registration_of(inst):
    return next(((rid, r) for rid, r in registrations.items() if r['instance'] == inst), (None, None))


def holder(sub):
    r = next((r for r in registrations.values() if r['subdomain'] == sub), None)
    return r['instance'] if r else reserved.get(sub)


def availability(sub, inst=None):
    reason = None if LABEL.match(sub) else 'invalid'
    if not reason and holder(sub) not in (None, inst):
        reason = 'taken'
    return {'isAvailable': reason is None, 'subdomain': sub, 'fullDomain': f'{sub}.{ARGS.suffix[0]}', 'reason': reason}


def record(rid, r, status):
    return {'id': rid, 'subdomain': r['subdomain'], 'externalIp': r['ip'], 'fullDomain': f"{r['subdomain']}.{ARGS.suffix[0]}",
            'status': status, 'createdAt': iso(r['created']), 'lastIpChangeAt': iso(r['ipChanged']), 'message': f'Subdomain {status}.'}


def target_ip(domain):
    """The address a domain points to: a registration's IP, or the name itself ('localhost' or an IP literal)."""
    own = next((r for r in registrations.values() if f"{r['subdomain']}.{ARGS.suffix[0]}" == domain.lower()), None)
    return own['ip'] if own else ('127.0.0.1' if domain == 'localhost' else domain)


def probe(domain, ip, port, challenge):
    result = {'reachable': False, 'checkedPort': port, 'checkedDomain': domain, 'checkedIp': ip, 'error': None,
              'challengeVerified': None if challenge is None else False}
    try:
        if not ipaddress.ip_address(ip).is_loopback:
            raise ValueError(f'{ip} is not a loopback address; this stand-in only probes this machine')
        with socket.create_connection((ip, port), timeout=5) as s:
            result['reachable'] = True
            if challenge is not None:
                s.sendall(f'GET /.well-known/veltetra-challenge HTTP/1.0\r\nHost: {domain}\r\n\r\n'.encode())
                data = b''
                while chunk := s.recv(4096):
                    data += chunk
                result['challengeVerified'] = data.partition(b'\r\n\r\n')[2].decode(errors='replace').strip() == challenge
    except (OSError, ValueError) as e:
        result['error'] = str(e) or type(e).__name__
    return result


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, method):
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        length = int(self.headers.get('Content-Length') or 0)
        body = json.loads(self.rfile.read(length)) if length else {}
        parts = [urllib.parse.unquote(p) for p in url.path.strip('/').split('/')]
        with lock:
            status, answer = self.handle_api(method, parts, {**query, **body})
        self.reply(status, answer() if callable(answer) else answer)  # probes run outside the lock

    do_GET = lambda self: self.route('GET')
    do_POST = lambda self: self.route('POST')
    do_PUT = lambda self: self.route('PUT')
    do_DELETE = lambda self: self.route('DELETE')

    def handle_api(self, method, parts, args):
        inst = instance_key(args.get('instanceId'))
        match method, parts:
            case 'POST', ['api', 'instances']:
                existing = instance_key(args.get('existingId'))
                inst = existing if existing in instances else uuid.uuid4().hex
                instances[inst] = {'type': args.get('instanceType'), 'version': args.get('version')}
                return 200, {'instanceId': inst}
            case 'GET', ['api', 'instances', 'eligibility']:
                known = inst in instances
                rid, r = registration_of(inst)
                cooldown = r['labelChanged'] + COOLDOWN if r else None
                return 200, {'domainServiceAvailable': True, 'customDomainRegistrationEnabled': ARGS.custom_domains_enabled,
                             'instanceEligibleForCustomDomain': known and ARGS.custom_domains_enabled,
                             'hasCustomDomainRegistration': False, 'customDomain': None, 'instanceActive': known,
                             'instanceId': inst if known else None, 'hasSubdomainRegistration': r is not None,
                             'existingSubdomain': r and r['subdomain'],
                             'existingFullDomain': r and f"{r['subdomain']}.{ARGS.suffix[0]}",
                             'existingRegistrationIp': r and r['ip'], 'existingRegistrationId': rid,
                             'canChangeSubdomain': not cooldown or cooldown <= now(),
                             'cooldownExpiresAt': iso(cooldown) if cooldown and cooldown > now() else None}
            case 'GET', ['api', 'subdomains', sub, 'availability']:
                return 200, availability(sub.lower())
            case 'GET', ['api', 'domain-extensions']:
                return 200, ARGS.suffix
        if inst not in instances:
            return 404, {'error': 'unknown_instance', 'message': f'Instance {inst!r} is not registered.'}
        match method, parts:
            case 'GET', ['api', 'instances', 'external-ip']:
                return 200, {'ipAddress': self.client_address[0], 'instanceId': inst}
            case 'POST', ['api', 'subdomains', 'generate']:
                base, strategy = 'i' + inst.lower()[:8], 'instance-id'
                sub, n = base, 1
                while not availability(sub, inst)['isAvailable']:
                    n += 1
                    sub, strategy = f'{base}-{n}', 'instance-id-numbered'
                reserved[sub] = inst
                return 200, {'isAvailable': True, 'subdomain': sub, 'fullDomain': f'{sub}.{ARGS.suffix[0]}', 'strategy': strategy}
            case 'POST', ['api', 'subdomains']:
                sub, ip = str(args.get('subdomain', '')).lower(), args.get('externalIp')
                check = availability(sub, inst)
                if not check['isAvailable']:
                    return 409, {'error': check['reason'], 'message': f'Subdomain {sub!r} is {check["reason"]}.'}
                rid, r = registration_of(inst)
                if r is None:
                    rid, r = str(uuid.uuid4()), {'instance': inst, 'subdomain': sub, 'ip': ip, 'created': now(),
                                                 'ipChanged': None, 'labelChanged': now(), 'cname': None, 'txt': []}
                    registrations[rid], status = r, 'created'
                elif r['subdomain'] != sub:
                    if r['labelChanged'] + COOLDOWN > now():
                        return 409, {'error': 'cooldown', 'message': 'The subdomain was changed recently.'}
                    r.update(subdomain=sub, labelChanged=now(), ipChanged=now() if ip != r['ip'] else r['ipChanged'], ip=ip)
                    status = 'changed'
                else:
                    status = 'updated' if ip != r['ip'] else 'unchanged'
                    r.update(ipChanged=now() if ip != r['ip'] else r['ipChanged'], ip=ip)
                reserved.pop(sub, None)
                return 200, record(rid, r, status)
            case 'POST', ['api', 'connectivity', 'verify']:
                domain, port, challenge = str(args.get('domainName', '')), int(args.get('port', 0)), args.get('challenge')
                ip = target_ip(domain)
                return 200, lambda: probe(domain, ip, port, challenge)
        r = registrations.get(parts[2]) if parts[:2] == ['api', 'registrations'] and len(parts) == 4 else None
        if r is None or r['instance'] != inst:
            return 404, {'error': 'unknown_registration', 'message': 'No such registration for this instance.'}
        full = f"{r['subdomain']}.{ARGS.suffix[0]}"
        match method, parts[3]:
            case 'PUT', 'cname':
                r['cname'] = args.get('cnameTarget')
                return 200, {'success': True, 'subdomain': r['subdomain'], 'fullDomain': full, 'recordType': 'CNAME',
                             'target': r['cname']}
            case 'POST', 'acme-challenge':
                r['txt'].append(args.get('challengeValue'))
                return 200, {'success': True, 'fullRecordName': f'_acme-challenge.{full}'}
            case 'DELETE', 'acme-challenge':
                removed, r['txt'] = bool(r['txt']), []
                return 200, {'success': removed}
        return 404, {'error': 'not_found', 'message': f'{method} {self.path}'}


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8090)
    parser.add_argument('--suffix', action='append', help='domain suffix it serves (repeatable; first one is used)')
    parser.add_argument('--custom-domains-enabled', action='store_true', help='the custom domain kill switch')
    ARGS = parser.parse_args()
    ARGS.suffix = ARGS.suffix or ['veltetra.me']
    server = ThreadingHTTPServer(('127.0.0.1', ARGS.port), Handler)
    print(f'listening on http://127.0.0.1:{server.server_address[1]}/', flush=True)
    server.serve_forever()
