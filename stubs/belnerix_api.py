#!/usr/bin/env python3
"""STAND-IN for the BELNERIX API, which cannot be had here. Python 3 standard library only.

Serves, on 127.0.0.1 at the port it is given, the routes the QuaveRex service calls, replying in the
{"Table": [...]} shape it reads, and doing their work on a state that it keeps in a JSON file, written
after every change so that it can be read afterwards:

  GET  30  ?Token=site                     the site's scripts (ClientInfo rows)
  POST 31, 32, 33  ?Token=site             a DataTable; stores its rows, answers [{"RecordsInput": n}];
                                           33 also moves each of the site's scripts' MaxDate to the latest
                                           dtrandate (yyyyMMdd) received
  POST 35, 36  ?Token=site                 a LogInfo, stored as a log or a failure row
  POST 49  ?Token=site&Para1=days&Para2=1  the delete boundary, today less that many days: [{"MaxDate": d}]
  POST 49  ?Token=site&Para1=days&Para3=d  deletes the site's transaction rows from d on: [{"Deleted": n}]
  POST 56  ?para1=address&para2=subject&para3=body   stores the mail request
  POST 220 ?Token=site                     one part of an export file; the Final part completes it
  POST 221 ?Token=script&Para1=stage       removes that stage from the script's XMLScript

An unknown token answers 401, a body the route does not take answers 400, and a failure found while doing
the work answers [{"Error": "..."}]. A row of 31, 32 or 33 that lacks a column the seed's "required" names
is a body the route does not take.

    python3 stubs/belnerix_api.py --port 5099 --state /tmp/belnerix/state.json \
        [--seed stubs/seed.json] [--database /tmp/belnerix/site.db]

The state starts from the seed when the state file does not exist yet; "{database}" in a script's
connection string becomes the --database path, a SQLite file built from the seed's "database_sql" when it
does not exist.
"""
import argparse
import json
import os
import sqlite3
import tempfile
import threading
import xml.etree.ElementTree as ET
from datetime import date, datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))


class Refused(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Api:
    def __init__(self, state_file, seed_file, database):
        self.state_file = state_file
        self.lock = threading.Lock()
        if os.path.exists(state_file):
            with open(state_file) as f:
                self.state = json.load(f)
            return
        with open(seed_file) as f:
            self.state = json.load(f)
        if database:
            if not os.path.exists(database) and self.state.get('database_sql'):
                os.makedirs(os.path.dirname(os.path.abspath(database)), exist_ok=True)
                with open(os.path.join(os.path.dirname(os.path.abspath(seed_file)), self.state['database_sql'])) as f:
                    connection = sqlite3.connect(database)
                    connection.executescript(f.read())
                    connection.commit()
                    connection.close()
            for site in self.state['sites'].values():
                for script in site['scripts']:
                    script['Parameter2'] = (script.get('Parameter2') or '').replace('{database}', os.path.abspath(database))
        self.state.setdefault('logs', [])
        self.state.setdefault('exports', [])
        self.state.setdefault('mails', [])
        self.save()

    def save(self):
        folder = os.path.dirname(os.path.abspath(self.state_file))
        os.makedirs(folder, exist_ok=True)
        fd, tmp = tempfile.mkstemp(dir=folder)
        with os.fdopen(fd, 'w') as f:
            json.dump(self.state, f, indent=1)
        os.replace(tmp, self.state_file)

    # ---- the routes ----------------------------------------------------------------------------

    def site(self, query):
        token = query.get('Token', '')
        if token not in self.state['sites']:
            raise Refused(401, 'unknown token')
        return self.state['sites'][token]

    def handle(self, method, route, query, body):
        if method == 'GET':
            if route != 30:
                raise Refused(404, 'no such route')
            return self.site(query)['scripts']
        if route in (31, 32, 33):
            return self.upload(self.site(query), route, body)
        if route in (35, 36):
            if not isinstance(body, dict) or 'Step' not in body:
                raise Refused(400, 'a LogInfo is expected')
            self.site(query)
            self.state['logs'].append(dict(body, Route=route, Site=query['Token']))
            return [{'Result': 1}]
        if route == 49:
            return self.delete_dates(self.site(query), query)
        if route == 56:
            self.state['mails'].append({'To': query.get('para1', ''), 'Subject': query.get('para2', ''),
                                        'Body': query.get('para3', ''), 'Payload': body})
            return [{'Result': 1}]
        if route == 220:
            return self.export(query, body)
        if route == 221:
            return self.remove_stage(query)
        raise Refused(404, 'no such route')

    def upload(self, site, route, rows):
        if not isinstance(rows, list) or not all(isinstance(row, dict) for row in rows):
            raise Refused(400, 'an array of rows is expected')
        required = self.state.get('required', {}).get(str(route), [])
        for number, row in enumerate(rows, 1):
            for column in required:
                if str(row.get(column) if row.get(column) is not None else '').strip() == '':
                    raise Refused(400, 'row %d has no %s' % (number, column))
        dates = []
        if route == 33:
            for number, row in enumerate(rows, 1):
                try:
                    dates.append(datetime.strptime(str(row.get('dtrandate')), '%Y%m%d').date())
                except ValueError:
                    raise Refused(400, 'row %d has no yyyyMMdd dtrandate' % number)
        site.setdefault('rows', {}).setdefault(str(route), []).extend(rows)
        if dates:
            for script in site['scripts']:
                current = parse_date(script.get('MaxDate'))
                if current is None or max(dates) > current:
                    script['MaxDate'] = max(dates).isoformat()
        return [{'RecordsInput': len(rows)}]

    def delete_dates(self, site, query):
        try:
            days = int(query.get('Para1', ''))
        except ValueError:
            return [{'Error': "delete option '%s' is not a number of days" % query.get('Para1', '')}]
        if query.get('Para2') == '1':
            return [{'MaxDate': (date.today() - timedelta(days=days)).isoformat()}]
        if 'Para3' in query:
            boundary = parse_date(query['Para3'])
            if boundary is None:
                return [{'Error': "'%s' is not a date" % query['Para3']}]
            rows = site.setdefault('rows', {}).get('33', [])
            kept = [row for row in rows if datetime.strptime(str(row['dtrandate']), '%Y%m%d').date() < boundary]
            site['rows']['33'] = kept
            return [{'Deleted': len(rows) - len(kept)}]
        raise Refused(400, 'Para2=1 or Para3 is expected')

    def export(self, query, part):
        self.site(query)
        if not isinstance(part, dict) or 'InfoText' not in part:
            raise Refused(400, 'an export part is expected')
        if part.get('ExportID') is None:
            export = {'ExportID': len(self.state['exports']) + 1, 'Site': query['Token'], 'Parts': 0,
                      'Complete': False, 'Content': '', 'Rows': part.get('Rows', 0)}
            export['FileName'] = '%s-%d.csv' % (part.get('ScriptName') or 'export', export['ExportID'])
            self.state['exports'].append(export)
        else:
            matches = [e for e in self.state['exports'] if e['ExportID'] == part['ExportID'] and e['Site'] == query['Token']]
            if not matches or matches[0]['Complete']:
                return [{'Error': 'export %s is not open' % part['ExportID']}]
            export = matches[0]
        export['Parts'] += 1
        export['Content'] += part['InfoText']
        export['Complete'] = bool(part.get('Final'))
        return [{'ExportID': export['ExportID'], 'FileName': export['FileName']}]

    def remove_stage(self, query):
        token = query.get('Token', '')
        scripts = [s for site in self.state['sites'].values() for s in site['scripts'] if s.get('Token') == token]
        if not token or not scripts:
            raise Refused(401, 'unknown token')
        script = scripts[0]
        root = ET.fromstring(script['XMLScript'])
        stages = [p for p in root.findall('ExportProcess') if (p.findtext('Stage') or '').strip() == query.get('Para1', '')]
        if not stages:
            return [{'Error': 'stage %s is not in the script' % query.get('Para1', '')}]
        for stage in stages:
            root.remove(stage)
        script['XMLScript'] = ET.tostring(root, encoding='unicode')
        return [{'Removed': 1}]


def parse_date(value):
    for pattern in ('%Y-%m-%d', '%Y-%m-%d %H:%M:%S', '%Y-%m-%dT%H:%M:%S', '%Y%m%d'):
        try:
            return datetime.strptime(str(value).strip(), pattern).date()
        except ValueError:
            pass
    return None


def serve(api, port):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = 'HTTP/1.1'

        def answer(self, method):
            url = urlparse(self.path)
            query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
            parts = [p for p in url.path.split('/') if p]
            length = int(self.headers.get('Content-Length') or 0)
            raw = self.rfile.read(length) if length else b''
            try:
                if len(parts) != 3 or parts[0].lower() != 'api' or parts[1].lower() != 'belnerix' or not parts[2].isdigit():
                    raise Refused(404, 'no such route')
                try:
                    body = json.loads(raw) if raw.strip() else None
                except ValueError:
                    raise Refused(400, 'the body is not JSON')
                with api.lock:
                    table = api.handle(method, int(parts[2]), query, body)
                    api.save()
                status, reply = 200, {'Table': table}
            except Refused as refused:
                status, reply = refused.status, {'Message': str(refused)}
            data = json.dumps(reply).encode()
            self.send_response(status)
            self.send_header('Content-Type', 'application/json; charset=utf-8')
            self.send_header('Content-Length', str(len(data)))
            # One request a connection, so a restarted stand-in leaves no pooled connection behind.
            self.send_header('Connection', 'close')
            self.close_connection = True
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            self.answer('GET')

        def do_POST(self):
            self.answer('POST')

        def log_message(self, *args):
            pass

    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description='BELNERIX API stand-in')
    parser.add_argument('--port', type=int, required=True)
    parser.add_argument('--state', required=True, help='JSON file the state is kept in')
    parser.add_argument('--seed', default=os.path.join(HERE, 'seed.json'))
    parser.add_argument('--database', help='SQLite file for "{database}" in the seed')
    arguments = parser.parse_args()
    serve(Api(arguments.state, arguments.seed, arguments.database), arguments.port)
