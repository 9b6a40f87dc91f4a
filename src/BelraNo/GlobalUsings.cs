global using MkApp = BelraNo.SysaLio;
