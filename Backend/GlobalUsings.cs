// FidelisaApi names the constants as Constantes.RepPriorities / Constantes.JobTypes, with only
// "using RepCommon;": the namespace RepCommon.Constantes goes by that short name everywhere.
global using Constantes = RepCommon.Constantes;
