// Other names by which the web application (003) calls classes declared in the libraries.
// Each target class is built in OBTAVELCommon.
global using PsvDatabase = PSVCore.ObtavelDatabase;
global using OBTAVELPrinter = OBTAVEL.Common.PSVPrinter;
global using OBTAVELVarKey = OBTAVEL.Common.PSVVarKey;
global using ObtavelConfig = OBTAVEL.Common.PsvConfig;
global using ObtavelCoreBase = PSVCore.PsvCoreBase;
global using PSVData = OBTAVEL.Common.OBTAVELData;
global using PSVSubnet = OBTAVEL.Common.OBTAVELSubnet;
global using OkiPjlDevice = OBTAVEL.Common.Accounting.VelrotroPjlDevice;
global using OkiDevice = OBTAVEL.Common.Accounting.VelrotroDevice;
global using VelrotroWeb = OBTAVEL.Common.OkiWeb;
global using VelrotroWebStaticIP = OBTAVEL.Common.Web.OkiWebStaticIP;
global using PSVReturn = OBTAVEL.Common.OBTAVELReturn;
global using AlertEventLog_Status = OBTAVEL.Common.AlertEventStatus;
global using PSVWebServiceType = OBTAVEL.Common.OBTAVELWebServiceType;
