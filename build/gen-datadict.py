#!/usr/bin/env python3
"""Writes the plainest data dictionary that the web application reads (DataDictReader.InitXml:
<Key>, <String>, <Condition>) into 003_OBTAVELWeb/Data/DataDict.xml, from what the code names:
- the DDK keys (002 PSVCore Base.cs), their text spelled from the member's name;
- the keys that the code asks texts for: a page's header key named by the page's class, else
  with the text that the code's comment beside the call gives (`StringName(1263) // Groups`,
  `StringName(527 /*"No"*/, ...)`);
  a key that the code names without any text gets an empty text (GetString needs the entry);
- the header tabs (PageBase.DisplayHeader) and their menus (key 843, sub-keys with GUI 16,
  language 1 the page's address) with the pages that each page's own header key names;
- the conditions that the pages check (CheckCondition1: 17 logged on, 18 administrator,
  21 edition "EE"; 266 the accounting tab);
- the default properties of the printer list (key 755, PsvConfig.DefaultProperties), named by
  Engine's KEY_ constants.
Usage: python3 build/gen-datadict.py
"""
import os
import re
from xml.sax.saxutils import quoteattr

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
WEB = os.path.join(ROOT, '003_OBTAVELWeb', 'src')
PARTS = ['003_OBTAVELWeb', '004_OBTAVELCommon', '002_PSVCore', '001_OBTAVELDataDict']
OUT = os.path.join(ROOT, '003_OBTAVELWeb', 'Data', 'DataDict.xml')

LOGGED_ON, ADMIN, ENT = 1, 2, 266
CONDITIONS = [(LOGGED_ON, 'Logged on', 17, ''), (ADMIN, 'Administrator', 18, ''),
              (ENT, 'Enterprise edition', 21, 'EE')]

# Header tabs (PageBase.DisplayHeader: key, intro.aspx?menu=...) and the pages in each tab's menu:
# (page's header key, address). Condition: the config tab's pages are the administrator's.
TABS = [
    (100, 'printers', [(1637, 'Printers.aspx'), (2992, 'PrinterGroups.aspx'), (476, 'Discovery.aspx'),
                       (4817, 'Status.aspx'), (9021, 'dashboard.aspx'), (3251, 'attr.aspx')]),
    (2894, 'services', [(853, 'EventList.aspx'), (3721, 'AlertLog.aspx'), (3290, 'EmailConfig.aspx'),
                        (3022, 'StatusCodes.aspx'), (2950, 'DataAlerts.aspx')]),
    (104, 'reports', [(4731, 'SuppliesLevels.aspx'), (353, 'TonerChangesReport.aspx'),
                      (3374, 'UsageReport.aspx'), (3249, 'ExportData.aspx'), (3384, 'ConfigureReports.aspx'),
                      (9052, 'Analytics.aspx'), (4390, 'PrintingReport.aspx'), (1393, 'SuppliesList.aspx'),
                      (9018, 'SuppliesLogs.aspx')]),
    (4103, 'accounting', [(4104, 'DirUsers.aspx'), (3902, 'Joblogs.aspx'), (4640, 'B6300JobLogs.aspx')]),
    (1386, 'tools', [(1879, 'DPrint.aspx'), (9008, 'Security.aspx'), (1357, 'Cloning.aspx'),
                     (4691, 'ConfigIpAddress.aspx'), (4813, 'ConfigureDevices.aspx'), (4816, 'ExportImport.aspx'),
                     (2954, 'PrinterGroupsConfig.aspx'), (1162, 'UpdateXML.aspx')]),
    (103, 'config', [(695, 'UserList.aspx'), (1880, 'features.aspx'), (1078, 'LanguageForm.aspx'),
                     (2952, 'Style.aspx'), (477, 'CustomizeForm.aspx'), (4624, 'PViews.aspx'),
                     (1800, 'Sites.aspx'), (2897, 'DesktopAgents.aspx'), (3023, 'DataCleanup.aspx'),
                     (1066, 'ClearLogs.aspx')]),
    (107, 'help', [(2898, 'ManagedServices.aspx'), (4385, 'PrintHelp.aspx')]),
]
# Keys whose sub-keys the code walks (status codes 597, report attributes 3251, the printing
# help's topics 4385, the printing report's views 4390)
WALKED = [597, 3251, 4385, 4390]
# Engine's KEY_ constants (the printer list's default properties, PsvConfig csvKeysDefaultProperties)
PROPERTIES = [(450, 'IP Address'), (126, 'Model'), (125, 'Control Panel'), (123, 'Location'),
              (422, 'Contact Name'), (1351, 'Printer Serial Number'), (122, 'Name'), (124, 'Status')]


def words(name):
    name = re.sub(r'^t(?=[A-Z])', '', name)            # tLogin_Retry: a text key
    name = re.sub(r'^_?\d+_?', '', name)                # _4196_Data_Forwaring_Schedule
    name = re.sub(r'(?<=[a-z])(?=[A-Z])', ' ', name)    # PrinterAdd
    return re.sub(r'[_\s]+', ' ', name).strip()


def ddk():
    text = open(os.path.join(ROOT, '002_PSVCore', 'src', 'PSVCore', 'Base.cs'), encoding='utf-8-sig').read()
    body = text[text.index('enum DDK'):]
    body = body[:body.index('\n    }')]
    keys = {}
    for m in re.finditer(r'^\s*@?(\w+)\s*=\s*(0x[0-9A-Fa-f]+|\d+)\s*,?', body, re.M):
        keys.setdefault(int(m.group(2), 0), words(m.group(1)))
    return keys


def web_keys():
    texts, pages = {}, {}
    call = r'(?:StringName1?|StringDesc|GetString1?|KeyString|GetKey|ShowPageHeader\d?|CheckAccessCondition)\s*\(\s*(\d+)'
    files = [os.path.join(d, f) for part in PARTS for d, _, fs in os.walk(os.path.join(ROOT, part))
             for f in fs if f.endswith('.cs')]
    for path in sorted(files):
        f = os.path.basename(path)
        for line in open(path, encoding='utf-8-sig', errors='replace'):
            for m in re.finditer(call, line):
                key = int(m.group(1))
                c = re.match(r'\s*/\*\s*"?([^"*]*[^"*\s])"?\s*\*/', line[m.end():]) or \
                    re.search(r'//\s*(.*\S)', line[m.end():])
                if c and not c.group(1).startswith("@@") and not texts.get(key):
                    texts[key] = c.group(1).strip()
                texts.setdefault(key, None)
            p = re.search(r'ShowPageHeader\d?\s*\(\s*(\d+)', line)
            if p and path.startswith(WEB):
                pages.setdefault(int(p.group(1)), words(re.sub(r'\..*', '', f)))
    return texts, pages


def main():
    names = {}
    texts, pages = web_keys()
    names.update(pages)
    for k, v in texts.items():
        if v:
            names.setdefault(k, v)
    ddk_names = ddk()
    for k, v in ddk_names.items():
        names[k] = v or names.get(k, '')
    # PsvConfig's numbered keys (iKeyStatusIconTimeout = 3368): the settings pages ask their texts
    cfg = open(os.path.join(ROOT, '004_OBTAVELCommon', 'src', 'PsvConfig.cs'), encoding='utf-8-sig').read()
    for m in re.finditer(r'\bint\s+iKey(\w+)\s*=\s*(\d+)\s*;', cfg):
        if not names.get(int(m.group(2))):
            names[int(m.group(2))] = words(m.group(1))
    for k, v in PROPERTIES:
        names[k] = v
    for k in texts:
        names.setdefault(k, '')
    keys = {k: {'cond': 0, 'gui': '', 'sub': '', 'url': None} for k in names}

    def key(k, **kw):
        keys.setdefault(k, {'cond': 0, 'gui': '', 'sub': '', 'url': None}).update(kw)

    key(843, cond=LOGGED_ON, sub=','.join(str(t) for t, _, _ in TABS))
    names[843] = 'Menu'
    for t, menu, entries in TABS:
        key(t, gui='16', cond=LOGGED_ON, url='intro.aspx?menu=' + menu, sub=','.join(str(k) for k, _ in entries))
        names[t] = ddk_names.get(t) or menu.capitalize()
        for k, url in entries:
            key(k, gui='16', cond=ADMIN if menu == 'config' else LOGGED_ON, url=url)
            names[k] = names.get(k) or words(url.split('.')[0])
    key(4103, gui='16', cond=ENT)
    key(755, sub=','.join(str(k) for k, _ in PROPERTIES[:6]))
    # the printer properties that can be shown (ConfigureReports, PViews, ExportData: key 756's
    # sub-keys, variables); the other groups whose sub-keys the code walks get an empty list
    # ("," : no sub-key; an absent list is null to DataDictReader)
    # (a group; CustomizeForm reads it whole through Engine.GetKey: description, numbers)
    key(756, sub=','.join(str(k) for k, _ in PROPERTIES), type='2', gui='0', flags='0', desc='Default Properties')
    for k, _ in PROPERTIES:
        key(k, type='3')
    # the status codes that an event may watch (EventAdd reads the alert codes, PsvKeys 9260, whole)
    key(9260, sub=keys.get(9260, {}).get('sub') or ',', type='2', gui='0', flags='0', desc=names.get(9260) or 'Alert codes')
    for k in WALKED:
        if not keys.get(k, {}).get('sub'):
            key(k, sub=',')
    names[755] = names.get(755) or 'Properties'

    out = ['<?xml version="1.0" encoding="utf-8"?>',
           '<!-- Written by build/gen-datadict.py from what the code names (see there). -->',
           '<DataDict>']
    for cid, name, rel, value in CONDITIONS:
        out.append('  <Condition ID="%d" Name=%s Relation="%d" Value=%s />' % (cid, quoteattr(name), rel, quoteattr(value)))
    for k in sorted(keys):
        d = keys[k]
        attrs = ' ID="%d"' % k
        if d.get('desc'):
            attrs += ' Desc=%s' % quoteattr(d['desc'])
        if d.get('type'):
            attrs += ' KType="%s"' % d['type']
        if d.get('flags'):
            attrs += ' KFlags="%s"' % d['flags']
        if d['gui']:
            attrs += ' KGUI="%s"' % d['gui']
        if d['cond']:
            attrs += ' Condition="%d"' % d['cond']
        if d['sub']:
            attrs += ' Subkeys="%s"' % d['sub']
        out.append('  <Key%s />' % attrs)
        if d['url']:
            out.append('  <String Key="%d" Language="1" Name=%s />' % (k, quoteattr(d['url'])))
        out.append('  <String Key="%d" Language="11" Name=%s Desc="" />' % (k, quoteattr(names.get(k, ''))))
    out.append('</DataDict>')
    os.makedirs(os.path.dirname(OUT), exist_ok=True)
    with open(OUT, 'w', encoding='utf-8', newline='\r\n') as f:
        f.write('\n'.join(out) + '\n')
    print('%d keys written into %s' % (len(keys), os.path.relpath(OUT, ROOT)))


if __name__ == '__main__':
    main()
