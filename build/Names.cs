// Other names by which the web application (003) calls classes declared in the libraries (issue 3).
// A line stays commented ("// pending: ") until its target class is in the build.
global using PsvDatabase = PSVCore.ObtavelDatabase;
// pending: global using OBTAVELPrinter = OBTAVEL.Common.PSVPrinter;
// pending: global using OBTAVELVarKey = OBTAVEL.Common.PSVVarKey;
// pending: global using ObtavelConfig = OBTAVEL.Common.PsvConfig;
global using ObtavelCoreBase = PSVCore.PsvCoreBase;
// pending: global using PSVData = OBTAVEL.Common.OBTAVELData;
// pending: global using PSVSubnet = OBTAVEL.Common.OBTAVELSubnet;
// pending: global using OkiPjlDevice = OBTAVEL.Common.Accounting.VelrotroPjlDevice;
// pending: global using OkiDevice = OBTAVEL.Common.Accounting.VelrotroDevice;
// pending: global using VelrotroWeb = OBTAVEL.Common.OkiWeb;
// pending: global using VelrotroWebStaticIP = OBTAVEL.Common.Web.OkiWebStaticIP;
global using PSVReturn = OBTAVEL.Common.OBTAVELReturn;
global using AlertEventLog_Status = OBTAVEL.Common.AlertEventStatus;
global using PSVWebServiceType = OBTAVEL.Common.OBTAVELWebServiceType;
