// The four namespace aliases that AppDelegate's qualified names (PrxLog.Msk, PrxCom.HRESULT, ...) need.
global using PrxCom = Proxy.Mono.Utility.PrxCom;
global using PrxConfig = Proxy.Mono.Utility.PrxConfig;
global using PrxLog = Proxy.Mono.Utility.PrxLog;
global using PrxPlatformInfo = Proxy.Mono.Utility.PrxPlatformInfo;
