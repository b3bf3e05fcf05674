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
  Engine's KEY_ constants;
- the printer's values with their SNMP OIDs, the key lists that collection and the pages walk,
  the status codes and a colour-device condition (VARIABLES, GROUPS, STATUS below), and the texts
  of the labels, buttons and errors that the pages show without a text in the code (TEXTS);
- the pages that the code links to by their key (LINKS) and the events' severities (SEVERITIES);
and Help2's topics, one a help id, into 003_OBTAVELWeb/www/docs/help11.xml.
Usage: python3 build/gen-datadict.py
"""
import os
import re
from xml.sax.saxutils import escape, quoteattr

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
WEB = os.path.join(ROOT, '003_OBTAVELWeb', 'src')
PARTS = ['003_OBTAVELWeb', '004_OBTAVELCommon', '002_PSVCore', '001_OBTAVELDataDict']
OUT = os.path.join(ROOT, '003_OBTAVELWeb', 'Data', 'DataDict.xml')
HELP = os.path.join(ROOT, '003_OBTAVELWeb', 'www', 'docs', 'help11.xml')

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
                     (1079, 'PasswordForm.aspx'),
                     (2952, 'Style.aspx'), (477, 'CustomizeForm.aspx'), (4624, 'PViews.aspx'),
                     (1800, 'Sites.aspx'), (2897, 'DesktopAgents.aspx'), (3023, 'DataCleanup.aspx'),
                     (1066, 'ClearLogs.aspx')]),
    (107, 'help', [(2898, 'ManagedServices.aspx'), (4385, 'PrintHelp.Aspx')]),
]
# (PrintHelp's address is spelled ".Aspx": the help menu turns "Help.aspx" into "Help2.aspx" (PageBase),
# and the server serves an address in any letter case)
# Keys whose sub-keys the code walks (status codes 597, report attributes 3251, the printing
# help's topics 4385, the printing report's views 4390)
WALKED = [597, 3251, 4385, 4390]
# Engine's KEY_ constants (the printer list's default properties, PsvConfig csvKeysDefaultProperties)
PROPERTIES = [(450, 'IP Address'), (126, 'Model'), (125, 'Control Panel'), (123, 'Location'),
              (422, 'Contact Name'), (1351, 'Printer Serial Number'), (122, 'Name'), (124, 'Status')]

# The printer's values: variables (KType 3) with their SNMP OID in language 3 (DataDictReader
# copies it into KeyElement.sOID), the standard objects of MIB-II (RFC 1213), Host Resources
# (RFC 2790), the Printer MIB (RFC 3805) and ENTITY-MIB (RFC 6933), and the maker's own where
# the code states them (OBTAVEL.Common.Oid, PSVCore.Assistant). A variable without an OID takes
# its value from its variable sub-keys, in their order (PSVPrinter.VarValQC). key: (text, OID,
# sub-keys, condition, GUI: 18 a table column read by GetNext, the status codes and their texts).
# Keys that no line of the code numbers take 9340, 9341 and 9344-9353.
SYS, IF, HR, PRT = '1.3.6.1.2.1.1.', '1.3.6.1.2.1.2.2.1.', '1.3.6.1.2.1.25.3.', '1.3.6.1.2.1.43.'
OWN = '1.3.6.1.4.1.2001.1.1.1.1.'
SUPPLY = PRT + '11.1.1.'       # prtMarkerSuppliesEntry: 6 description, 8 maximum, 9 level; .1.<supply>
COLOUR, MONO = 590, 591        # COND.ColorDevice; not a colour device (DataDictReader keeps ids < 600)


def var(text, oid=None, sub=(), cond=0, gui=''):
    return (text, oid, list(sub), cond, gui)


VARIABLES = {
    122: var('Name', SYS + '5.0'), 123: var('Location', SYS + '6.0'), 422: var('Contact Name', SYS + '4.0'),
    4426: var('System Name', SYS + '5.0'), 4424: var('System Location', SYS + '6.0'),   # Key.keySysName1 ...
    4425: var('System Contact', SYS + '4.0'),
    126: var('Model', sub=[194, 484, 9358, 9359]), 194: var('Model Name', OWN + '1.3530.0'),
    484: var('Description', HR + '2.1.3.1'), 481: var('Manufacturer', PRT + '8.2.1.14.1.1'),
    1351: var('Printer Serial Number', sub=[3425, 2640]), 3425: var('Printer MIB Serial Number', PRT + '5.1.1.17.1'),
    2640: var('Serial Number', OWN + '11.1.10.45.0'),
    389: var('MAC Address', IF + '6.1'), 2768: var('MAC Address 2', IF + '6.2'),
    2641: var('Asset Number', '1.3.6.1.2.1.47.1.1.1.1.15.1'),     # Key.keyAssetNumber: entPhysicalAssetID
    125: var('Control Panel', OWN + '2.20.0', [4409]),
    4409: var('Console Display', PRT + '16.5.1.2.1.1'),        # SnmpUtil.QueueGet1: its lines, key 4409
    1321: var('Status Codes', PRT + '18.1.1.6.1', gui='18'), 1322: var('Status Messages', PRT + '18.1.1.8.1', gui='18'),
    342: var('Total Pages', sub=[2347]), 2347: var('Total Page Count', PRT + '10.2.1.4.1.1'),
    2738: var('Color Pages', sub=[1693]), 1693: var('Color Page Count', OWN + '11.1.10.140.0'),
    2739: var('Mono Pages', sub=[1694, 9344]), 1694: var('Mono Page Count', OWN + '11.1.10.130.0'),
    9344: var('Mono Page Count', PRT + '10.2.1.4.1.1', cond=MONO),
    9341: var('Process Colorants', PRT + '10.2.1.6.1.1'),
    469: var('Black Toner', sub=[1539]), 1539: var('Black Toner Level', SUPPLY + '9.1.1'),
    466: var('Cyan Toner', SUPPLY + '9.1.2'), 467: var('Magenta Toner', SUPPLY + '9.1.3'),
    468: var('Yellow Toner', SUPPLY + '9.1.4'),
    464: var('Belt'), 465: var('Fuser'),      # Printer1 adds them to the supplies' list
    2685: var('Black Toner Size', SUPPLY + '8.1.1'), 2686: var('Cyan Toner Size', SUPPLY + '8.1.2'),
    2687: var('Magenta Toner Size', SUPPLY + '8.1.3'), 2688: var('Yellow Toner Size', SUPPLY + '8.1.4'),
    9042: var('Date Added'),
    # the tray (prtInputEntry .1.1): Printer1 tells its values by these texts
    9346: var('Paper Size', PRT + '8.2.1.12.1.1'), 9347: var('Media Type', PRT + '8.2.1.21.1.1'),
    9348: var('Media Weight', PRT + '8.2.1.20.1.1'), 9349: var('Capacity', PRT + '8.2.1.9.1.1'),
    # the printer and network tabs' values besides the ones above
    9355: var('System Description', SYS + '1.0'), 9356: var('Interface', IF + '2.1'), 9357: var('Interface Type', IF + '3.1'),
    # the on-line state (0 on line, 1 off line), the maker's object of Assistant.VarList's Online (124)
    4315: var('Printer Online Status', OWN + '2.30.0'),
    # the black drum (Assistant.VarList: its count, the counts it is read from, the limit), which
    # AlertsFromValues reads before it sets the supplies' status codes
    472: var('Black Drum', OWN + '100.4.1.1.3.0', [332, 336, 2297]), 332: var('Black Drum Count', OWN + '100.4.1.1.3.1'),
    2297: var('Black Drum Level', SUPPLY + '9.1.8'),
}
# the maker's counters that the usage report asks (UsageReportData.PrepareKeys, the OIDs it states)
# and that its collection writes
for k, text, oid in [(844, 'Total Page Count', '1.1.1.3.1'), (326, 'Cyan Toner Count', '3.1.1.3.2.0'),
                     (327, 'Magenta Toner Count', '3.1.1.3.3.0'), (328, 'Yellow Toner Count', '3.1.1.3.4.0'),
                     (329, 'Black Toner Count', '3.1.1.3.1.0'), (333, 'Cyan Drum Count', '4.1.1.3.2.0'),
                     (334, 'Magenta Drum Count', '4.1.1.3.3.0'), (335, 'Yellow Drum Count', '4.1.1.3.4.0'),
                     (336, 'Black Drum Count', '4.1.1.3.1.0'), (1418, 'Cyan Drum Max Level', '4.1.1.4.2'),
                     (1419, 'Magenta Drum Max Level', '4.1.1.4.3'), (1420, 'Yellow Drum Max Level', '4.1.1.4.4'),
                     (1417, 'Black Drum Max Level', '4.1.1.4.1'), (340, 'Belt Usage', '5.1.1.3.1'),
                     (1421, 'Belt Max Level', '5.1.1.4.1'), (341, 'Fuser Count', '6.1.1.3.1.0'),
                     (1422, 'Fuser Max Level', '6.1.1.4.1'), (3391, 'Black Toner Replacement Count', '3.1.1.7.1'),
                     (3392, 'Cyan Toner Replacement Count', '3.1.1.7.2'), (3393, 'Magenta Toner Replacement Count', '3.1.1.7.3'),
                     (3394, 'Yellow Toner Replace Count', '3.1.1.7.4'), (3395, 'Black Drum Replacement Count', '4.1.1.7.1'),
                     (3396, 'Cyan Drum Replacement Count', '4.1.1.7.2'), (3397, 'Magenta Drum Replacement Count', '4.1.1.7.3'),
                     (3398, 'Yellow Drum Replacement Count', '4.1.1.7.4'), (3399, 'Belt Replacement Count', '5.1.1.7.1'),
                     (3400, 'Fuser Replacement Count', '6.1.1.7.1')]:
    VARIABLES[k] = var(text, OWN + '100.' + oid)
for k, text, oid in [(3571, 'Equivalent A4/Letter Total Impressions', '8.1'), (4350, 'Equivalent A4/Letter Color Impressions', '6.1'),
                     (4351, 'Equivalent A4/Letter Mono Impressions', '7.1')]:
    VARIABLES[k] = var(text, OWN + '11.1.10.170.1.' + oid)
VARIABLES[9010] = var('Attempted Password')       # PrinterConfig keeps the password it tried (Key.AttemptedPassword)
# PrinterMib's supply rows 1-4 (level, maximum, description), PrinterMib.CalcSuppliesPercents
for row, (level, top, desc) in enumerate([(5166, 5167, 5184), (5168, 5169, 6230), (5170, 5171, 6231),
                                          (5172, 5173, 6232)], 1):
    VARIABLES[level] = var('Supply %d Level' % row, SUPPLY + '9.1.%d' % row)
    VARIABLES[top] = var('Supply %d Maximum' % row, SUPPLY + '8.1.%d' % row)
    VARIABLES[desc] = var('Supply %d Description' % row, SUPPLY + '6.1.%d' % row)

# UsageReportData.PrepareKeys' white and clear supplies: no standard MIB object holds them (the
# Printer MIB numbers a device's supplies its own way), so each names the standard null identifier
# zeroDotZero (RFC 2578), which the report asks for and a printer answers with noSuchName
for k, text in [(5264, 'White Toner'), (5265, 'Clear Toner'), (5266, 'White Drum Count'), (5267, 'Clear Drum Count'),
                (5268, 'White Drum Max Level'), (5269, 'Clear Drum Max Level'), (5273, 'White Toner Replace Count'),
                (5274, 'Clear Toner Replace Count'), (5275, 'White Drum Replacement Count'),
                (5276, 'Clear Drum Replacement Count')]:
    VARIABLES[k] = var(text, '0.0')
# the PJL names (language 2) that an assistant's post carries the model and serial under
# (Assistant.VarList), which pjldata.aspx reads
PJL = {194: 'ID', 2640: 'PRINTERSERIALNUMBER'}
# GroupConfig's paper source and Cloning (ConfigX.PaperSource): six trays, each shown by its Desc,
# with its paper size, media type and media weight (the columns 156, 3620, 3621)
TRAYS = [(158, 160, 161, 162), (159, 271, 272, 273), (679, 678, 680, 681), (684, 685, 686, 687),
         (689, 690, 691, 692), (688, 1089, 1090, 1091)]
# their values are the tray's row of the Printer MIB's input table (prtInputMediaName,
# prtInputMediaType, prtInputMediaWeight: .1.<tray>), which the form sets; the choices it offers
# are the sections of Data/pjl/C9800PJL_variables.txt named by the keys' PJL names (language 2)
TRAY_VALUES = [('Paper Size', '12', 'PAPER'), ('Media Type', '21', 'MEDIATYPE'), ('Media Weight', '20', 'MEDIAWEIGHT')]
# condition 141: the models whose paper size the paper source form does not set (PaperSource.CanSetKey,
# a comma list): none
CONDITIONS += [(141, 'Paper size not set', 0, '')]
# the model pictures (DataDictX.ModelPicture: key 126's sub-keys, a picture in img/printers in
# language 9, the name that a printer's model contains in language 11), with which Printer1 shows
# the trays: the printer stand-ins' models
MODELS = {9358: ('Stand-in Mono Laser', 'StandInMono.gif'), 9359: ('Stand-in Colour Laser', 'StandInColour.gif')}

# a colour device has more than one colorant (prtMarkerProcessColorants, key 9341)
CONDITIONS += [(COLOUR, 'Colour device', 10, '1', {'Key': 9341}), (MONO, 'Not a colour device', 5, '', {'Cond1': COLOUR})]

# the collected values that the reports may show besides the properties (key 756)
REPORTED = [342, 2739, 2738, 469, 466, 467, 468, 389, 481, 484, 1322]

# The key lists that collection and the pages walk: key: (text, sub-keys)
GROUPS = {
    116: ('Printer Data', [2210, 2209, 2266, 148, 9340]),     # collection: its groups' keys
    2210: ('Printer Properties', [1351, 342, 2738, 2739, 122, 123, 422, 389, 481]),   # Printer1's status side
    2209: ('Printer Details', [484, 9341, 125]),               # Printer1's left side (125 refreshed only)
    2266: ('Supplies', [469, 466, 467, 468, 472]),             # Printer1's supply levels
    258: ('Toners', [466, 467, 468, 469]),                     # TonerChangesReport
    148: ('Trays', [9345]), 9345: ('Tray 1', [9346, 9347, 9348, 9349]),
    9340: ('Printer MIB Supplies', [2685, 2686, 2687, 2688, 5184, 5166, 5167, 6230, 5168, 5169,
                                   6231, 5170, 5171, 6232, 5172, 5173, 1417]),
    115: ('Printer', [122, 123, 422, 9355, 484, 481, 3425, 2641, 2347, 9341, 4409]),   # Printer1's printer tab
    118: ('Network', [450, 389, 2768, 9356, 9357]),                # Printer1's network tab
    9648: ('Model Name', [484]),           # PrinterForm's model OIDs (DDK.ModelName)
    2095: ('Printer IDs', []),             # sysObjectIDs of printers without the Printer MIB: none
    2223: ('Discovery Methods', [2217, 829, 2216]),
    4339: ('Configure Mode', [1073, 4644, 2901, 4315, 4053, 4321, 4666, 4489, 4490, 4505]),
    2671: ('Tray Page Counts', []),       # collected only for one customer (PsvConfig.CollectTrayPageCounts)
    # the colour MFP's counters (PX724LMFP: the meter's counters by their offsets, and the sections
    # that it heads Scan, Print and Fax Counters); no counter is known
    3426: ('Meter', []), 3427: ('Scan Counters', []), 3428: ('Print Counters', []), 3429: ('Fax Counters', []),
}
# The status codes (key 597: language 1 the default severity, 0 OK .. 3 error, language 3 the
# code, DataDictReader.StatusCode2Key): the printers' (PJL) codes that the code names, "-27" not
# responding (SNMPDataCollect, key 2174); the ones that AlertsFromValues sets carry their key.
STATUS = [(9350, '10001', 0, 'Ready'), (9351, '10002', 2, 'Offline'), (9352, '10091', 0, 'Ready / power save'),
          (9353, '40021', 3, 'Door open'), (2174, '-27', 3, 'Not responding'), (2236, '2236', 3, 'MAC address changed')]
for base, what in [(1641, 'Toner low'), (1645, 'Toner replaced'), (1660, 'Toner empty'), (1652, 'Drum near end of life'),
                   (1656, 'Drum replaced'), (1664, 'Drum end of life')]:
    sev = 1 if 'replaced' in what else 2 if 'low' in what or 'near' in what else 3
    colours = ['Black', 'Cyan', 'Magenta', 'Yellow']
    for i, c in enumerate(colours):
        STATUS.append((base + i, str(base + i), sev, c + ' ' + what.lower()))
# texts (and descriptions) of the keys that the pages show as a label, button or error
TEXTS = {
    1227: 'Run Now', 3033: 'Collect status', 3034: 'Collect all data', 3035: 'Process alerts',
    3570: 'Please select at least one item', 829: ('IP Subnet', 'Discover the printers of an IP subnet: address and mask.'),
    2216: ('Single Printer', 'Add one printer by its address.'),
    2217: ('IP Address Range', 'Discover the printers between two addresses.'),
    2225: 'From Address', 2226: 'To Address', 1171: ('Date', 'Wrong From date format'),
    1172: ('Date', 'Wrong To date format'), 1468: 'From date is later than To date',
    1352: 'Asset Number', 4143: 'Printers', 3251: 'Attributes',
}
# the pages' other labels, buttons, messages and errors that the code names without a text
# (key: text, or (text, description) where the page shows the description)
TEXTS.update({
    101: 'Maps', 105: 'Maintenance', 127: ('Printer Tree', 'Printers by group'), 195: 'Power Save',
    196: 'Power Save Timeout', 265: 'Drum', 398: ('User', 'is disabled'),
    403: ('Please contact your administrator', ''), 424: 'Printer Name', 429: 'Firmware', 430: 'Model',
    455: ('Alert ID', ''), 474: 'Printer Groups', 714: 'Printers', 778: ('Show Printers', ''),
    781: ('Groups of this map', ''), 782: ('No map for this group', ''), 783: ('Show Map', 'Please wait'),
    784: ('The position could not be saved', ''), 786: ('Select the columns of the printer list', ''),
    794: ('Login', 'Logout'), 796: 'Select a printer', 807: 'Upload Map',
    813: ('You must enter a name', ''), 814: ('Delete', 'The event can not be deleted: it is in use'),
    817: 'Succeeded', 856: ('Printer not found', ''), 859: ('Language', 'The language is changed'),
    1074: 'Maintenance List', 1083: 'Printer Tree', 1144: ('Printers', 'Printers'), 1150: 'Warning',
    1152: 'deleted', 1163: ('Name', 'Enter a name'), 1164: ('Event', 'Select an event'),
    1165: ('Printer', 'Select a printer or group'), 1174: 'Show', 1185: ('Logs', ''),
    1186: ('Logs cleared', 'in the selected range'), 1187: ('seconds', ''),
    1188: ('Counters', 'Page counters of a printer for a period'), 1190: 'HTML', 1191: 'CSV', 1193: 'Text',
    1194: 'XML', 1235: 'Comment', 1239: 'Sort', 1258: 'Full Name', 1260: 'Telephone', 1278: ('Update', ''),
    1279: ('Data dictionary address', ''), 1280: 'Update', 1285: 'Search', 1286: 'Key words',
    1287: 'All text', 1288: 'Search results for', 1290: ('Help', 'Show all topics'), 1291: 'Show',
    1292: 'Related Topics', 1295: 'Help', 1296: 'Contents', 1297: ('Close', ''),
    1298: 'No help topic found', 1299: 'No help topic found', 1300: 'Please enter a search text',
    1301: 'Error', 1302: 'Error', 1303: 'No topic found', 1304: 'No topic found', 1314: 'Mask',
    1317: 'Start Discovery', 1373: ('Clone', 'Copy the settings of a printer to the printers'),
    1374: ('Clone', 'Select the settings to copy'), 1377: 'Next', 1378: 'No printer selected',
    1379: 'No answer from', 1380: 'Apply', 1388: ('Source Printer', 'Select the printer to copy from'),
    1389: 'No settings selected', 1398: ('The supply is in use', ''), 1399: ('The supply could not be saved', ''),
    1412: 'All', 1455: ('Alerts', 'No alerts defined'), 1462: ('Demo', 'Please install the player'),
    1480: 'Add Discovery Schedule', 1483: 'No discovery scheduled', 1485: 'Error',
    1497: 'Welcome', 1562: 'Calendar', 1563: 'Today',
    1564: 'January', 1565: 'February', 1566: 'March', 1567: 'April', 1568: 'May', 1569: 'June',
    1570: 'July', 1571: 'August', 1572: 'September', 1573: 'October', 1574: 'November', 1575: 'December',
    1576: 'Sunday', 1577: 'Monday', 1578: 'Tuesday', 1579: 'Wednesday', 1580: 'Thursday', 1581: 'Friday',
    1582: 'Saturday', 1584: 'Supply Type', 1587: 'Toner', 1589: 'Percent Used', 1590: 'Change by Date',
    1591: 'Days Left', 1592: 'Start Value', 1593: 'Current Value', 1594: 'Maximum Value',
    1597: ('Show red below', 'or less than days'), 1604: 'Data older than days', 1617: 'Help', 1618: 'Help',
    1638: 'Printers', 1700: 'Default Page', 1701: ('Upload Files', ''), 1702: 'File', 1703: 'Size',
    1704: 'Date', 1705: 'Delete', 1706: 'Delete File', 1709: 'No file selected', 1710: 'Files sent',
    1714: 'No printer selected', 1715: 'The file could not be sent', 1716: 'Failed', 1717: 'Total',
    1718: 'Failed', 1740: 'The e-mail could not be sent', 1750: 'Agent',
    1781: 'Add Supplies Usage Schedule', 1782: 'No supplies usage report scheduled',
    1783: 'Scheduled Supplies Usage Reports', 1786: 'Add Pages Per Day Schedule',
    1787: 'No pages per day report scheduled', 1788: 'Scheduled Pages Per Day Reports',
    1792: 'Add File Printing Schedule', 1806: 'Next Run', 1823: 'New version available',
    1828: 'Once', 1829: 'Daily', 1830: 'Weekly', 1832: 'Yearly', 1836: 'Scheduled Discovery',
    1837: 'Scheduled Data Collection', 1838: 'Supplies Update', 1839: 'Pages Per Day Report',
    1840: 'Supplies Usage Report', 1841: 'File Printing', 1842: 'Scheduled report attached',
    1848: 'Error', 1862: 'Empty supplies', 1863: 'Maintenance', 1864: 'Upload Calendar Picture',
    1865: 'Show in the calendar', 1866: ('Calendar', 'Change the pictures'), 1867: 'Show',
    1911: 'Calendar options', 1914: 'Hourly', 1916: 'Pictures', 1917: 'Picture width',
    1918: 'The calendar could not be shown', 2004: 'Please log in', 2006: 'Import',
    2015: 'Import users from a text file', 2024: 'Add Subgroup', 2094: ('Maps', 'Printer group maps'),
    2126: ('Help', ''), 2127: 'Help topic not found', 2189: 'Pages per', 2191: 'Week', 2192: 'Month',
    2198: 'Printer Groups', 2204: 'Demo Guide',
    2207: ('Demo Guide', 'The demo guide shows the tabs of the menu one after another.'),
    2259: 'Please log in to see', 2284: 'Every 15 minutes',
    2285: ('Reports', 'Printer reports'), 2349: 'Discovery settings', 2505: 'Error',
    2521: ('Test message', 'This is a test message'), 2535: 'Start Demo', 2550: 'Unknown user',
    2568: 'Access denied', 2575: 'The site has no status', 2576: 'The site is disabled',
    2577: 'The site does not accept data', 2579: 'The site does not send data',
    2580: 'The site does not take requests', 2582: 'The signature is not valid',
    2583: 'The user name could not be decrypted', 2584: 'The password could not be decrypted',
    2591: 'Unknown site', 2592: 'The site is disabled', 2593: 'The message could not be signed',
    2594: 'Error:', 2596: 'The data could not be sent', 2597: 'The data could not be read',
    2598: 'The data could not be saved', 2599: 'The data could not be saved',
    2600: 'The data could not be saved', 2601: 'The data could not be saved',
    2602: 'The data could not be read', 2632: 'Print', 2855: 'Color/Mono Page Report',
    2906: ('Warning', ''), 2907: ('The selected logs will be deleted', ''), 2908: ('Done', ''),
    2909: 'Access denied', 3045: 'Discovered after', 3046: 'Address', 3047: 'Show also all active addresses',
    3049: 'Desktop agents send their data to this site', 3355: 'Usage Report Schedule',
    3382: 'Printer Import', 3383: ('File', 'File path on the server'), 3385: 'Scheduled Usage Reports',
    3386: 'Add Usage Report Schedule', 3388: 'No usage report scheduled', 3389: 'Usage Report Schedule',
    3413: 'The file could not be uploaded', 3422: ('Usage Report Feature', 'Turn the usage report on or off'),
    3493: 'Excel XML', 3495: 'Data', 3496: 'Data by date', 3497: 'Excel', 3498: 'Compact XML',
    3507: ('The settings are changed: please save them first', ''), 3511: 'No printers in this group', 3512: 'The file could not be read',
    3515: 'Print Device changed', 3522: 'Please select a printer', 3531: 'The address is excluded',
    3532: 'No attributes', 3533: 'Please select a supply type', 3551: 'Please enter a valid e-mail address',
    3573: 'Scheduled Printer Data Exports', 3574: 'Add Printer Data Export Schedule',
    3575: 'Printer Data Export Schedule', 3576: 'Scheduled Color/Mono Page Reports',
    3578: 'Add Color/Mono Page Report Schedule', 3579: 'Color/Mono Page Report Schedule',
    3603: 'Done', 3605: 'Importing', 3606: 'Serial number', 3607: 'Serial numbers found',
    3608: 'Lines', 3609: ', found', 3618: 'Error', 3622: 'Test', 3624: 'Custom Web Service',
    3628: 'MAC address missing', 3629: 'expected MAC address', 3630: 'found MAC address',
    3631: 'No printer data keys in the data dictionary', 3632: 'Request size: ', 3633: 'Make a backup first',
    3634: 'Delete', 3638: 'not in', 3639: 'moved to', 3641: 'Done', 3643: 'Error: ',
    3644: 'moved to group', 3645: 'Error', 3646: 'errors,', 3647: 'corrected', 3649: 'All data collection',
    3651: 'Key saved', 3652: 'Version', 3653: 'Agent', 3654: 'Computer', 3655: 'Last Contact',
    3657: 'No discovery methods', 3662: 'Filter', 3663: 'File filter', 3664: 'Source', 3665: 'Target',
    3667: 'Files', 3671: 'Requested from', 3672: 'LPR queue', 3673: 'default print', 3674: 'case sensitive',
    3743: 'Upload failed', 4314: 'Refresh Status', 4328: 'List', 4329: 'Icons',
    4475: 'Scheduled Supplies Levels Export', 4476: 'Supplies Levels Export Schedule',
    4477: 'Supplies Levels Export Schedule', 4478: 'Add Supplies Levels Export Schedule',
    4479: 'No supplies levels export scheduled', 4480: 'Scheduled Supplies Levels Exports',
    4634: 'Scheduled Monthly Reports', 4636: 'Add Monthly Report Schedule', 4637: 'Monthly Report',
    4653: 'FTP', 4664: 'Buffer size (bytes)', 4665: 'Maximum threads', 4820: 'Date', 4821: 'Pages',
    9013: 'Last sent', 9053: 'Access Key', 160: 'Paper Source', 597: 'Status Codes', 1777: 'Date',
    2570: 'Fixed dates', 3595: 'Saved', 2671: 'Tray Page Counts',
    # MenuItems' keys (PasswordForm's errors, the supply pages' labels)
    1244: 'Old Password', 1245: 'New Password', 1247: 'Save', 1248: 'The new password cannot be blank',
    1249: 'The new password must have at least 6 characters', 1250: 'The new passwords are different',
    1251: 'The account is disabled', 1252: 'The old password is not correct',
    1253: 'The password is changed', 2544: 'List the models', 2545: 'List the supplies',
    2546: 'List all supplies', 2547: 'Find the supplies of a model', 2552: 'Supply source',
    2560: 'Print', 2562: 'Supply source', 2563: 'Default', 2564: 'No supply', 2566: 'Preview',
    4649: 'All Users',         # B6300JobLogs' user list
    # the outcomes of saving a printer (Printer.SavePrinter: DDK iDBE_*) that Discovery shows
    9239: 'Inactive printer reactivated', 9240: 'New printer', 9241: 'New printer at a new address',
    9242: 'Disabled printer', 9243: 'Printers reinstalled (DHCP)', 9244: 'Address used by another printer',
    # texts whose comment beside the call is no label (a truncated word, a placeholder, a note)
    1238: 'Back to the user list', 1256: 'Remove from group', 785: 'Reset to Defaults', 1146: 'Delete',
    452: 'Remote Sites', 2013: 'Exception on row number', 2631: 'Add a New Record', 1883: 'Supply Purchase',
    1884: 'Edit Top Search Items', 2543: 'Click', 2884: 'to make this page your start page',
    2571: 'Last', 2572: 'Days', 2573: 'Weeks', 2574: 'Months', 2585: 'The verification failed',
    2586: "The site's public key is not downloaded",
    1181: ('Send Email', 'The test e-mail is sent'),      # EmailConfig shows the description when sent
    1080: 'Status Monitor', 853: 'Event List',
    9881: 'Create User', 9883: 'Edit User', 9887: 'A user with this name and domain already exists',
    9888: 'The user is saved', 9889: 'Only a local user can be edited here',
    # labels of the menu's pages whose names read as code (run together, a prefix, a file name)
    9956: 'Alert Action', 9960: 'Back To List', 9814: 'Show events as below', 9416: 'Active alerts',
    9455: 'Cleared alerts', 9500: 'Deleted alerts', 9687: 'Items per page', 9430: 'All', 9894: 'Select',
    9744: 'Printer Groups', 9747: 'Last time updated', 2956: 'Printers', 1878: 'Printer ID',
    1588: 'Percent Remaining', 9774: 'SNMP Get Community', 10044: 'Add Schedule', 9914: 'Search Exclude List',
    9915: 'Install Windows Printers', 9021: 'Dashboard', 1800: 'Sites', 4691: 'Config IP Address',
    4640: 'B6300 Job Logs', 2869: 'VELSAREX Sub Group', 3367: 'VELSAREX Service',
    9384: ('Printer drivers', 'The printer drivers and the models they serve'),   # PrintHelp's intro (4385)
})
# the pages that the code links to by their key (language 1): the password form (key 1079, where
# PageBase.GetSetupWizardPageList sends an administrator who still has the first password) and
# AlertList's buttons (the e-mail's properties as EmailConfig opens them, the status monitor,
# alerts processed now as EmailConfig's button asks)
LINKS = {1079: 'PasswordForm.aspx', 4628: 'PViews.aspx?View=756', 1080: 'Status.aspx',
         3698: 'DataAlerts.aspx?status=true&alerts=true'}
# the events' severities (EventAdd's key 9625, EventForm's key 865): sub-keys whose language 1 is
# the value that Event.Severity keeps (PSVEvent.PSVEventSeverity, EventList's icons); keys 9381-9383
# are chosen here
SEVERITIES = [(9381, '1', 'Information'), (9382, '2', 'Warning'), (9383, '3', 'Error')]
# Printer1 colours a supply's bar by the first word of its description
TEXTS.update({k: (VARIABLES[k][0], VARIABLES[k][0]) for k in (466, 467, 468, 469)})


def words(name):
    name = re.sub(r'^t(?=[A-Z])', '', name)            # tLogin_Retry: a text key
    name = re.sub(r'^_?\d+_?', '', name)                # _4196_Data_Forwaring_Schedule
    name = re.sub(r'^(VA|MHU|DC|SET|Common|Web_DirUserEdit(_msg)?)_', '', name)   # VA_Requested: a page's prefix
    name = re.sub(r'^(\w+)_lc$', lambda m: m.group(1).lower(), name)        # Common_Done_lc: lower case
    name = re.sub(r'^\w+?_aspx_(\w+_Click_)?', '', name)  # LogonHard_aspx_Severity: the page's name
    name = re.sub(r'(?<=[a-z])(?=[A-Z])', ' ', name)    # PrinterAdd
    return re.sub(r'[_\s]+', ' ', name).strip()


def comment_text(s):
    """A comment's text without its quotes and statement's end ("Text"); ), the key's number
    (1396 - ;In Stock) or a resource name's parts (L_Help_Text, ${Help_SelectLanguage})."""
    s = re.sub(r'^\d+\s*-\s*;|^"|"\)?;?$|;$', '', s.strip()).strip()
    m = re.match(r'^(?:L_|\$\{Help_)(\w+?)(?:_Text)?\}?$', s)
    return words(m.group(1)) if m else None if s.isdigit() else s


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
    call = r'(?:StringName1?|SN|StringDesc|GetString1?|KeyString|GetKey|ShowPageHeader\d?|CheckAccessCondition)\s*\(\s*(\d+)'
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
                    texts[key] = comment_text(c.group(1))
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

    # the menus; language 8 is a help id (Help2's topic tree from key 843, "Root", and the page's help)
    strings = {(843, 8): 'Root'}
    key(843, cond=LOGGED_ON, sub=','.join(str(t) for t, _, _ in TABS))
    names[843] = 'Menu'
    for t, menu, entries in TABS:
        key(t, gui='16', cond=LOGGED_ON, url='intro.aspx?menu=' + menu, sub=','.join(str(k) for k, _ in entries))
        names[t] = ddk_names.get(t) or menu.capitalize()
        strings[(t, 8)] = 'intro_' + menu
        for k, url in entries:
            key(k, gui='16', cond=ADMIN if menu == 'config' else LOGGED_ON, url=url)
            names[k] = names.get(k) or words(url.split('.')[0])
            strings[(k, 8)] = url.split('.')[0]
    key(1079, cond=LOGGED_ON)   # the password form: each user's own password
    for k in (4104, 3902, 4813, 3015):   # the pages that features.aspx grants: an administrator's, or
        key(k, cond=ADMIN)               # a user's granted there (PageBase.CheckAccessCondition)
    key(4103, gui='16', cond=ENT)
    key(755, sub=','.join(str(k) for k, _ in PROPERTIES[:6]))
    # the printer properties that can be shown (ConfigureReports, PViews, ExportData: key 756's
    # sub-keys, variables); the other groups whose sub-keys the code walks get an empty list
    # ("," : no sub-key; an absent list is null to DataDictReader)
    # (a group; CustomizeForm reads it whole through Engine.GetKey: description, numbers)
    key(756, sub=','.join(str(k) for k, _ in PROPERTIES + [(k, '') for k in REPORTED]), type='2', gui='0',
        flags='0', desc='Default Properties')
    for k, _ in PROPERTIES:
        key(k, type='3')
    # the status codes that an event may watch (EventAdd reads the alert codes, PsvKeys 9260, whole;
    # StatusAlerts matches a printer's codes against them): the status codes of 597, same layout
    key(9260, sub=','.join(str(k) for k, _, _, _ in STATUS), type='2', gui='0', flags='0', desc='Alert codes')
    names[9260] = names.get(9260) or 'Alert Codes'
    # the printer's values, the key lists that collection and the pages walk, the status codes
    for k, (text, oid, sub, cond, gui) in VARIABLES.items():
        key(k, type='3', sub=','.join(map(str, sub)), cond=cond, gui=gui)
        names[k] = text
        if oid:
            strings[(k, 3)] = oid
    for k, (text, sub) in GROUPS.items():
        key(k, type='2', sub=','.join(map(str, sub)) or ',')
        names[k] = names.get(k) or text
    for k, name in PJL.items():
        strings[(k, 2)] = name
    for i, (tray, *paper) in enumerate(TRAYS, 1):
        key(tray, desc='Tray %d' % i)
        names[tray] = names.get(tray) or 'Tray %d' % i
        for k, (text, column, pjl) in zip(paper, TRAY_VALUES):
            key(k, type='3')
            names[k] = names.get(k) or text
            strings[(k, 2)], strings[(k, 3)] = pjl, PRT + '8.2.1.%s.1.%d' % (column, i)
    for k, (text, picture) in MODELS.items():
        key(k)
        names[k], strings[(k, 9)] = text, picture
    key(597, type='2', sub=','.join(str(k) for k, _, _, _ in STATUS))
    for k, code, severity, text in STATUS:
        key(k)
        names[k] = text
        strings[(k, 1)], strings[(k, 3)] = str(severity), code
    key(3251, sub='1352')      # the attributes: an asset number (KType 7: a value a user enters)
    key(1352, type='7')
    key(2204, sub=','.join(str(t) for t, _, _ in TABS))   # the demo guide's pages (Demo.cs): the menu's tabs
    key(4385, sub='9384')      # the printing help's intro paragraph (chosen here): a list Help2 reads
    key(4143, url='Printers.aspx')
    for k, url in LINKS.items():
        key(k, url=url)
    for k in (9625, 865):
        key(k, sub=','.join(str(s) for s, _, _ in SEVERITIES), type='2', gui='0', flags='0', desc='Severities')
    for k, value, text in SEVERITIES:
        key(k)
        names[k], strings[(k, 1)] = text, value
    descs = {}
    for k, t in TEXTS.items():
        key(k)
        names[k], descs[k] = t if isinstance(t, tuple) else (t, '')
    for k in WALKED:
        if not keys.get(k, {}).get('sub'):
            key(k, sub=',')
        if keys[k]['sub'] == ',':      # Help2 reads a topic's sub-keys as numbers: an empty list is no topic
            strings.pop((k, 8), None)
    names[755] = names.get(755) or 'Properties'

    out = ['<?xml version="1.0" encoding="utf-8"?>',
           '<!-- Written by build/gen-datadict.py from what the code names (see there). -->',
           '<DataDict>']
    for cid, name, rel, value, *more in CONDITIONS:
        extra = ''.join(' %s="%d"' % kv for kv in (more[0] if more else {}).items())
        out.append('  <Condition ID="%d" Name=%s Relation="%d"%s Value=%s />' % (cid, quoteattr(name), rel, extra, quoteattr(value)))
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
        for lang in (1, 2, 3, 8, 9):
            if (k, lang) in strings:
                out.append('  <String Key="%d" Language="%d" Name=%s />' % (k, lang, quoteattr(strings[(k, lang)])))
        out.append('  <String Key="%d" Language="11" Name=%s Desc=%s />' % (k, quoteattr(names.get(k, '')), quoteattr(descs.get(k, ''))))
    out.append('</DataDict>')
    os.makedirs(os.path.dirname(OUT), exist_ok=True)
    with open(OUT, 'w', encoding='utf-8', newline='\r\n') as f:
        f.write('\n'.join(out) + '\n')
    print('%d keys written into %s' % (len(keys), os.path.relpath(OUT, ROOT)))
    # Help2's topics: one a help id (language 8), its keywords the menu item's title, its text the
    # page's description where the dictionary has one, else the title
    out = ['<?xml version="1.0" encoding="utf-8"?>',
           '<!-- The English help (Help2.aspx), written by build/gen-datadict.py: one topic div a help id',
           "     of the data dictionary (language 8), the menu item's title and the page's description. -->",
           '<html>', '  <body>']
    for (k, lang), hid in sorted(strings.items()):
        if lang == 8:
            out += ['    <div class="topic" id=%s>' % quoteattr(hid),
                    '      <div class="keywords">%s</div>' % escape(names.get(k, '')),
                    '      <div class="text">%s</div>' % escape(descs.get(k) or names.get(k, '')), '    </div>']
    with open(HELP, 'w', encoding='utf-8') as f:
        f.write('\n'.join(out + ['  </body>', '</html>']) + '\n')


if __name__ == '__main__':
    main()
