global using CurrentPeldedexVersion = Peldedex.Service.Updates.CurrentPeldedexVersion;
global using EmbeddedPeldedexOfficialGameAdapterPackageV2Trust = Peldedex.Service.Packages.EmbeddedPeldedexOfficialGameAdapterPackageV2Trust;
global using PeldedexPaths = Peldedex.Core.Paths.PeldedexPaths;

global using Timer = System.Threading.Timer;
