#!/usr/bin/env python3
"""Writes the plainest markup for the web application's code-behind (003_OBTAVELWeb/src) into its
web root (003_OBTAVELWeb/www): an .aspx for each page class, an .asmx for each web service, at the
address that the code's own links use (ADDRESS below), declaring just the controls that the
code-behind declares (fields of control types), with their IDs, and the handlers that it names
after them (ID_Event) and does not wire itself, a validator's text box (the one declared before it)
and a grid's pager controls that the code looks up. The code is precompiled into bin/OBTAVELWeb.dll,
so the markup names its class with Inherits (Class for services). A page whose grid columns and data
source are written by hand says so in its second line ("<%-- by hand") and is kept.
Usage: python3 build/gen-markup.py
"""
import os
import re

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SRC = os.path.join(ROOT, '003_OBTAVELWeb', 'src')
WWW = os.path.join(ROOT, '003_OBTAVELWeb', 'www')

HAND = '<%-- by hand'
PAGE_BASES = {'Page', 'System.Web.UI.Page'}
SERVICE_BASES = {'WebService', 'System.Web.Services.WebService'}

# Addresses that the code's links, redirects and transfers use where they differ from the file
# stem (class -> addresses), from shared/pages-and-jobs.md checked against the code.
ADDRESS = {
    'OBTAVEL.Web.AccountingSync': ['DataSync.aspx'],
    'OBTAVEL.Web.AssistantPage': ['Assistant.aspx'],
    'OBTAVEL.Web.Attr': ['attr.aspx'],
    'OBTAVEL.Web.CalendarForm': ['CalendarForm.aspx'],
    'OBTAVEL.Web.CalendarUpload': ['CalendarUpload.aspx'],
    'OBTAVEL.Web.ConfigStaticIP': ['ConfigStaticIPAddress.aspx'],
    'OBTAVEL.Web.CounterListForm': ['CounterListForm.aspx'],
    'OBTAVEL.Web.CustomWebService': ['CustomWS.asmx'],
    'OBTAVEL.Web.Demo': ['demo.aspx'],
    'OBTAVEL.Web.Features': ['features.aspx'],
    'OBTAVEL.Web.Img': ['img.aspx'],
    'OBTAVEL.Web.Menu': ['menu.aspx'],
    'OBTAVEL.Web.PSV_WS': ['psv.asmx'],
    'OBTAVEL.Web.Printer1': ['Printer1.aspx', 'printer.aspx'],
    'OBTAVEL.Web.ConfigMFP': ['ConfigMFP.aspx'],
    'OBTAVEL.Web._default': ['default.aspx'],
    'OBTAVEL.Web.Sites': ['Sites.aspx'],
    'OBTAVEL.Web.Printers': ['Printers.aspx'],
    'OBTAVEL.Web.PrintQueue': ['PrintQueues.aspx'],
    'OBTAVEL.Web.JobLogs': ['Joblogs.aspx'],
    # SmartConfig links and posts its tabs to SmartConfig.aspx; the menu (DataDict key 2954) names it
    # PrinterGroupsConfig.aspx, the page's file
    'OBTAVEL.Web.SmartConfig': ['SmartConfig.aspx', 'PrinterGroupsConfig.aspx'],
    # the schedule logs of one action type, linked as Distrib.aspx?mode=logs&actiontype=N
    'OBTAVEL.Web.ScheduleLogs': ['ScheduleLogs.aspx', 'Distrib.aspx'],
    # second version of default.aspx (empty Page_Load): _default.aspx.cs's class holds the address
    'OBTAVEL.Web.Default': [],
}

HTML_TAGS = {
    'HtmlForm': ('form', None), 'HtmlInputText': ('input', 'text'), 'HtmlInputHidden': ('input', 'hidden'),
    'HtmlInputPassword': ('input', 'password'), 'HtmlInputButton': ('input', 'button'),
    'HtmlInputSubmit': ('input', 'submit'), 'HtmlInputReset': ('input', 'reset'),
    'HtmlInputCheckBox': ('input', 'checkbox'), 'HtmlInputRadioButton': ('input', 'radio'),
    'HtmlInputFile': ('input', 'file'), 'HtmlInputImage': ('input', 'image'), 'HtmlSelect': ('select', None),
    'HtmlTextArea': ('textarea', None), 'HtmlTable': ('table', None), 'HtmlAnchor': ('a', None),
    'HtmlImage': ('img', None), 'HtmlButton': ('button', None), 'HtmlGenericControl': ('span', None),
}
WEB_CONTROLS = {
    'Label', 'TextBox', 'CheckBox', 'DropDownList', 'Button', 'ObjectDataSource', 'Literal', 'GridView',
    'RadioButton', 'HyperLink', 'Panel', 'LinkButton', 'RegularExpressionValidator', 'RequiredFieldValidator',
    'RangeValidator', 'CompareValidator', 'CustomValidator', 'ValidationSummary', 'PlaceHolder', 'HiddenField',
    'ListBox', 'CheckBoxList', 'RadioButtonList', 'DataGrid', 'DataList', 'Repeater', 'Table', 'Image',
    'ImageButton', 'Calendar', 'FileUpload', 'DetailsView', 'FormView', 'MultiView', 'View', 'BulletedList',
    'Menu', 'TreeView', 'Xml', 'Substitution', 'SqlDataSource', 'XmlDataSource', 'Localize', 'ImageMap',
}
CHART = {'UltraChart'}
EVENTS = {'Click', 'Command', 'TextChanged', 'SelectedIndexChanged', 'CheckedChanged', 'Init', 'Load',
          'PreRender', 'DataBinding', 'ServerClick', 'ServerChange', 'RowDataBound', 'RowCommand',
          'RowEditing', 'RowDeleting', 'RowUpdating', 'RowCancelingEdit', 'PageIndexChanging', 'Sorting',
          'Selecting', 'Selected', 'ItemDataBound', 'ItemCommand', 'ServerValidate', 'DataBound',
          'RowCreated', 'SelectedIndexChanging', 'Sorted', 'PageIndexChanged', 'Inserting', 'Updating',
          'Deleting', 'ObjectCreating', 'RowDeleted', 'RowUpdated'}


def strip_comments(text):
    text = re.sub(r'/\*.*?\*/', lambda m: '\n' * m.group(0).count('\n'), text, flags=re.S)
    return re.sub(r'//[^\n]*', '', text)


def block_end(text, start):
    # the end of the class body that opens after start (braces in strings counted too: rough)
    depth, i = 0, text.find('{', start)
    while 0 <= i < len(text):
        depth += {'{': 1, '}': -1}.get(text[i], 0)
        if depth == 0:
            return i + 1
        i += 1
    return len(text)


def read_classes():
    classes = {}   # full name -> dict(base, fields, text, files)
    for dirpath, _, files in os.walk(SRC):
        for f in sorted(files):
            if not f.endswith('.cs'):
                continue
            path = os.path.join(dirpath, f)
            text = strip_comments(open(path, encoding='utf-8-sig', errors='replace').read())
            ns = re.search(r'^\s*namespace\s+([\w.]+)', text, re.M)
            decls = list(re.finditer(r'\bclass\s+(\w+)\s*(?::\s*([\w.]+))?', text))
            for d in decls:
                body = text[d.start():block_end(text, d.end())]
                name = (ns.group(1) + '.' if ns else '') + d.group(1)
                c = classes.setdefault(name, {'base': None, 'fields': [], 'text': '', 'files': [],
                                              'short': d.group(1)})
                if d.group(2) and c['base'] is None:
                    c['base'] = d.group(2)
                c['text'] += body
                c['files'].append(os.path.relpath(path, SRC))
                for m in re.finditer(r'^\s*(?:protected|public|internal)\s+(?:global::)?([\w.]+)\s+'
                                     r'(\w+(?:\s*,\s*\w+)*)\s*;', body, re.M):
                    t = m.group(1).split('.')[-1]
                    if t in HTML_TAGS or t in WEB_CONTROLS or t in CHART:
                        for fld in re.split(r'\s*,\s*', m.group(2)):
                            if fld.lower() not in [f.lower() for _, f in c['fields']]:
                                c['fields'].append((t, fld))
    return classes


def kind(classes, name, seen=()):
    base = classes[name]['base']
    if base is None or name in seen:
        return None
    if base in PAGE_BASES:
        return 'page'
    if base in SERVICE_BASES:
        return 'service'
    short = {c['short']: n for n, c in classes.items()}
    target = base if base in classes else short.get(base.split('.')[-1])
    return kind(classes, target, seen + (name,)) if target else None


def handlers(c, fld, html):
    out = []
    for ev in sorted(EVENTS):
        name = ev
        if html:   # the html controls' events are ServerClick and ServerChange
            name = {'Click': 'ServerClick', 'Change': 'ServerChange'}.get(ev, ev)
        if re.search(r'\bvoid\s+' + fld + '_' + ev + r'\s*\(', c['text']) and \
                not re.search(r'\b' + fld + r'\s*\.\s*' + name + r'\s*\+=', c['text']):
            out.append(' On%s="%s_%s"' % (name, fld, ev))
    return ''.join(out)


def control(c, t, fld):
    ev = handlers(c, fld, t in HTML_TAGS)
    if t in HTML_TAGS:
        tag, typ = HTML_TAGS[t]
        attr = ' type="%s"' % typ if typ else ''
        if tag in ('input', 'img'):
            return '<%s%s id="%s" runat="server"%s />' % (tag, attr, fld, ev)
        return '<%s id="%s" runat="server"%s></%s>' % (tag, fld, ev, tag)
    if t.endswith('Validator'):
        # the text box declared last before it (fields stand in the order of the designer's markup)
        boxes = [f for t2, f in c['fields'][:c['fields'].index((t, fld))] if t2 == 'TextBox']
        ev = (' ControlToValidate="%s"' % boxes[-1] if boxes else '') + ev
    prefix = 'igchart' if t in CHART else 'asp'
    found = re.findall(r'\b' + fld + r'\s*\.\s*(?:Top|Bottom)PagerRow\b[^;]*FindControl\("(\w+)"\)', c['text'])
    grids = [f for t2, f in c['fields'] if t2 == 'GridView']
    for var, p in re.findall(r'\b(\w+)\s*\.\s*(?:Top|Bottom)PagerRow\b[^;]*FindControl\("(\w+)"\)', c['text']):
        if var not in grids:   # a helper given any of the page's grids
            found.append(p)
    order = ['lblMessage', 'btnFirst', 'btnPrev', 'btnNext', 'btnLast']
    pager = sorted(set(found), key=lambda p: order.index(p) if p in order else len(order))
    if t == 'GridView' and pager:
        # the pager row's controls that the code looks up: a label and the page buttons
        items = ['<asp:Label ID="%s" runat="server" />' % p if p.startswith('lbl') else
                 '<asp:LinkButton ID="%s" runat="server" CommandName="Page" CommandArgument="%s" Text="%s" />'
                 % (p, p[3:], p[3:]) for p in pager]
        return ('<asp:GridView ID="%s" runat="server"%s>\n<PagerSettings Position="TopAndBottom" />\n'
                '<PagerTemplate>%s</PagerTemplate>\n</asp:GridView>' % (fld, ev, ' '.join(items)))
    return '<%s:%s ID="%s" runat="server"%s />' % (prefix, t, fld, ev)


def page_markup(name, c):
    lines = ['<%@ Page Language="C#" Inherits="' + name + '" %>']
    if any(t in CHART for t, _ in c['fields']):
        lines.append('<%@ Register TagPrefix="igchart" Namespace="Infragistics.WebUI.UltraWebChart" '
                     'Assembly="Infragistics" %>')
    forms = [f for t, f in c['fields'] if t == 'HtmlForm']
    others = [control(c, t, f) for t, f in c['fields'] if t != 'HtmlForm']
    if forms or others:
        lines.append('<form id="%s" runat="server">' % (forms[0] if forms else 'form1'))
        lines += others
        lines.append('</form>')
    return '\n'.join(lines) + '\n'


def main():
    classes = read_classes()
    written = []
    bases = {c['base'].split('.')[-1] for c in classes.values() if c['base']}
    for name in sorted(classes):
        c = classes[name]
        k = kind(classes, name)
        if not k or (c['short'] in bases and name not in ADDRESS):
            continue   # not a page, or a base class of pages (PageBase, PageBase4, ConfigIPBase)
        stem = re.sub(r'(\.aspx|\.asmx)?\.cs$', '', os.path.basename(c['files'][0]))
        sub = os.path.dirname(c['files'][0])
        ext = '.aspx' if k == 'page' else '.asmx'
        if name in ADDRESS:
            addrs = ADDRESS[name]
        elif stem.lower() == c['short'].lower() or \
                sum(1 for n2, c2 in classes.items() if c2['files'][0] == c['files'][0] and kind(classes, n2)) == 1:
            addrs = [stem + ext]
        else:
            addrs = [c['short'] + ext]
        if k == 'page':
            text = page_markup(name, c)
        else:
            text = '<%@ WebService Language="C#" Class="' + name + '" %>\n'
        for a in addrs:
            path = os.path.join(WWW, sub, a)
            if os.path.exists(path) and HAND in open(path).read():
                continue   # its grid's columns, templates and data source are written by hand
            os.makedirs(os.path.dirname(path), exist_ok=True)
            with open(path, 'w', newline='\r\n') as out:
                out.write(text)
            written.append(os.path.join(sub, a))
    print('%d files written into %s' % (len(written), os.path.relpath(WWW, ROOT)))


if __name__ == '__main__':
    main()
