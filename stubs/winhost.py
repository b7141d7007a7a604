#!/usr/bin/env python3
"""STAND-IN for the Windows host tools sc.exe, msiexec.exe and schtasks.exe, which do not exist here.

One file under three names (stubs/sc.exe, stubs/msiexec.exe and stubs/schtasks.exe link to it); the name
it is called by picks the tool. All state lives in the Mono registry that MONO_REGISTRY_PATH points at,
in the XML layout Mono itself reads and writes, so the programs and these tools see the same keys:

  sc        query | qc | start | stop | failure for a service registered under
            HKLM\\SYSTEM\\CurrentControlSet\\Services\\<name> (ImagePath, Start). start runs the registered
            exe under mono-service; stop sends it SIGTERM, so the service's OnStop runs.
  msiexec   /i package: a zip of a build, unpacked into INSTALLFOLDER= (or the registered service's
            folder); registers the service when it is not yet, and writes the other NAME=value
            properties into HKLM\\SOFTWARE\\Talvolia\\BELNERIXServiceSetup. /x package: removes the package's
            files. Both honour /l*v log and answer 0 or 1603.
  schtasks  /Create, /Query, /Delete of a task: its name, command and interval.
"""
import os
import signal
import subprocess
import sys
import tempfile
import time
import xml.etree.ElementTree as ET
import zipfile
from datetime import datetime

SERVICES = 'SYSTEM\\CurrentControlSet\\Services'
SETUP = 'SOFTWARE\\Talvolia\\BELNERIXServiceSetup'
TASKS = 'SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Schedule\\TaskCache\\Tree'
STATES = {1: 'STOPPED', 2: 'START_PENDING', 3: 'STOP_PENDING', 4: 'RUNNING'}
START_TYPES = {2: 'AUTO_START', 3: 'DEMAND_START', 4: 'DISABLED'}


# ---- the Mono registry -------------------------------------------------------------------------

def store():
    root = os.environ.get('MONO_REGISTRY_PATH')
    if not root:
        sys.exit('MONO_REGISTRY_PATH is not set')
    return root


def key_dir(key):
    # Mono keeps HKLM under <store>/LocalMachine, one lower-cased folder per key.
    return os.path.join(store(), 'LocalMachine', *key.lower().split('\\'))


def read_key(key):
    """{name: (type, value)} of a key, or None when the key does not exist."""
    folder = key_dir(key)
    if not os.path.isdir(folder):
        return None
    path = os.path.join(folder, 'values.xml')
    values = {}
    if os.path.exists(path) and os.path.getsize(path) > 0:
        for node in ET.parse(path).getroot().findall('value'):
            kind = node.get('type')
            if kind == 'string-array':
                values[node.get('name')] = (kind, [s.text or '' for s in node.findall('string')])
            else:
                values[node.get('name')] = (kind, node.text or '')
    return values


def write_key(key, values):
    folder = key_dir(key)
    os.makedirs(folder, exist_ok=True)
    root = ET.Element('values')
    for name, (kind, value) in values.items():
        node = ET.SubElement(root, 'value', name=name, type=kind)
        if kind == 'string-array':
            for item in value:
                ET.SubElement(node, 'string').text = item
        else:
            node.text = str(value)
    fd, tmp = tempfile.mkstemp(dir=folder)
    with os.fdopen(fd, 'wb') as f:
        f.write(ET.tostring(root))
    os.replace(tmp, os.path.join(folder, 'values.xml'))


def set_values(key, **changes):
    values = read_key(key) or {}
    values.update(changes)
    write_key(key, values)


def delete_key(key):
    folder = key_dir(key)
    for current, dirs, files in os.walk(folder, topdown=False):
        for name in files:
            os.remove(os.path.join(current, name))
        os.rmdir(current)


def text(values, name, default=''):
    return values[name][1] if values and name in values else default


# ---- sc ----------------------------------------------------------------------------------------

def service_key(name):
    return SERVICES + '\\' + name


def image_path(values):
    return text(values, 'ImagePath').strip().strip('"')


def alive(pid):
    try:
        with open('/proc/%d/stat' % pid) as f:
            state = f.read().rsplit(')', 1)[1].split()[0]
        with open('/proc/%d/cmdline' % pid, 'rb') as f:
            cmdline = f.read()
    except (OSError, IndexError):
        return False
    return state != 'Z' and b'mono-service' in cmdline


def service_pid(values):
    pid = int(text(values, 'ProcessId', '0') or 0)
    return pid if pid and alive(pid) else 0


def not_installed(command):
    print('[SC] %s FAILED 1060:\n\nThe specified service does not exist as an installed service.' % command)
    return 1060


def sc(args):
    if len(args) < 2:
        print('Usage: sc <query|qc|start|stop|failure> <service> [options]')
        return 1
    command, name = args[0].lower(), args[1]
    values = read_key(service_key(name))
    if values is None or 'ImagePath' not in values:
        return not_installed({'query': 'EnumQueryServicesStatus:OpenService'}.get(command, 'OpenService'))
    pid = service_pid(values)

    if command == 'query':
        state = 4 if pid else 1
        print('\nSERVICE_NAME: %s\n        TYPE               : 10  WIN32_OWN_PROCESS\n'
              '        STATE              : %d  %s\n        PID                : %d'
              % (name, state, STATES[state], pid))
        return 0

    if command == 'qc':
        start = int(text(values, 'Start', '2') or 2)
        print('[SC] QueryServiceConfig SUCCESS\n\nSERVICE_NAME: %s\n        TYPE               : 10  WIN32_OWN_PROCESS\n'
              '        START_TYPE         : %d   %s\n        BINARY_PATH_NAME   : %s'
              % (name, start, START_TYPES.get(start, ''), text(values, 'ImagePath')))
        return 0

    if command == 'start':
        if pid:
            print('[SC] StartService FAILED 1056:\n\nAn instance of the service is already running.')
            return 1056
        exe = image_path(values)
        folder = os.path.dirname(exe)
        lock = os.path.join(store(), name + '.lock')
        if os.path.exists(lock):
            os.remove(lock)  # left by a service that did not end cleanly; no live instance holds it
        with open(os.path.join(store(), name + '.out'), 'ab') as out:
            proc = subprocess.Popen(['mono-service', '--no-daemon', '-d:' + folder, '-l:' + lock, '-n:' + name, exe],
                                    stdin=subprocess.DEVNULL, stdout=out, stderr=out, start_new_session=True)
        set_values(service_key(name), ProcessId=('int', proc.pid))
        # A service that cannot start ends at once; give it the moment Windows gives a start request.
        for _ in range(30):
            if proc.poll() is not None:
                print('[SC] StartService FAILED 1053:\n\nThe service did not respond to the start or control request in a timely fashion.')
                return 1053
            time.sleep(0.1)
        print('\nSERVICE_NAME: %s\n        STATE              : 2  START_PENDING\n        PID                : %d' % (name, proc.pid))
        return 0

    if command == 'stop':
        if not pid:
            print('[SC] ControlService FAILED 1062:\n\nThe service has not been started.')
            return 1062
        os.kill(pid, signal.SIGTERM)
        print('\nSERVICE_NAME: %s\n        STATE              : 3  STOP_PENDING' % name)
        return 0

    if command == 'failure':
        set_values(service_key(name), FailureActions=('string', ' '.join(args[2:])))
        print('[SC] ChangeServiceConfig2 SUCCESS')
        return 0

    print('[SC] unknown command %s' % command)
    return 1


# ---- msiexec -----------------------------------------------------------------------------------

def msiexec(args):
    action, package, log_file, properties = None, None, None, {}
    i = 0
    while i < len(args):
        arg = args[i]
        if arg.lower() in ('/i', '/x') and i + 1 < len(args):
            action, package = arg.lower(), args[i + 1]
            i += 1
        elif arg.lower().startswith('/l') and i + 1 < len(args):
            log_file = args[i + 1]
            i += 1
        elif '=' in arg and not arg.startswith('/'):
            key, value = arg.split('=', 1)
            properties[key.upper()] = value
        i += 1

    lines = []

    def log(message):
        lines.append(datetime.now().strftime('%Y-%m-%d %H:%M:%S ') + message)

    code = 1603
    try:
        if action is None:
            raise ValueError('no /i or /x package given')
        with zipfile.ZipFile(package) as archive:
            names = [n for n in archive.namelist() if not n.endswith('/')]
            service = read_key(service_key('QuaveRex'))
            folder = properties.pop('INSTALLFOLDER', None) or (os.path.dirname(image_path(service)) if service else None)
            if not folder:
                raise ValueError('no INSTALLFOLDER and no registered service to install over')
            if action == '/i':
                archive.extractall(folder)
                log('Installed %d file(s) of %s into %s' % (len(names), package, folder))
                if service is None or 'ImagePath' not in service:
                    set_values(service_key('QuaveRex'), Start=('int', 2))
                    log('Registered the QuaveRex service')
                set_values(service_key('QuaveRex'),
                           ImagePath=('expand', '"%s"' % os.path.join(os.path.abspath(folder), 'QuaveRex.exe')))
                properties.pop('REBOOT', None)
                if properties:
                    set_values(SETUP, **{k: ('string', v) for k, v in properties.items()})
                    log('Wrote %s' % ', '.join(sorted(properties)))
            else:
                for name in names:
                    path = os.path.join(folder, name)
                    if os.path.exists(path):
                        os.remove(path)
                log('Removed %d file(s) of %s from %s' % (len(names), package, folder))
        code = 0
    except Exception as ex:  # any failure is the installer's fatal error
        log('Installation failed: %s' % ex)
        print(ex, file=sys.stderr)
    log('Exit code %d' % code)
    if log_file:
        with open(log_file, 'a') as f:
            f.write('\n'.join(lines) + '\n')
    return code


# ---- schtasks ----------------------------------------------------------------------------------

def schtasks(args):
    options, i = {}, 0
    command = args[0].lower() if args else ''
    for i in range(1, len(args)):
        if args[i].startswith('/'):
            options[args[i].lower()] = args[i + 1] if i + 1 < len(args) and not args[i + 1].startswith('/') else ''
    name = options.get('/tn', '')
    key = TASKS + '\\' + name
    task = read_key(key) if name else None

    if command == '/create':
        if task is not None and '/f' not in options:
            print('ERROR: Cannot create a file when that file already exists.')
            return 1
        write_key(key, {'Command': ('string', options.get('/tr', '')),
                        'Schedule': ('string', options.get('/sc', '')),
                        'Interval': ('string', options.get('/mo', '')),
                        'RunAs': ('string', options.get('/ru', ''))})
        print('SUCCESS: The scheduled task "%s" has successfully been created.' % name)
        return 0

    if task is None:
        print('ERROR: The system cannot find the file specified.')
        return 1

    if command == '/query':
        print('Folder: \\\nTaskName:           %s\nStatus:             Ready\nTask To Run:        %s\n'
              'Schedule Type:      %s\nRepeat: Every:      %s Minute(s)\nRun As User:        %s'
              % (name, text(task, 'Command'), text(task, 'Schedule'), text(task, 'Interval'), text(task, 'RunAs')))
        return 0

    if command == '/delete':
        delete_key(key)
        print('SUCCESS: The scheduled task "%s" was successfully deleted.' % name)
        return 0

    print('ERROR: Invalid argument/option - \'%s\'.' % command)
    return 1


if __name__ == '__main__':
    tool = os.path.basename(sys.argv[0]).lower()
    handler = {'sc.exe': sc, 'msiexec.exe': msiexec, 'schtasks.exe': schtasks}.get(tool)
    if handler is None:
        sys.exit('call this file as sc.exe, msiexec.exe or schtasks.exe')
    sys.exit(handler(sys.argv[1:]))
