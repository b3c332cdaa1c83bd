namespace Peldedex.Service.ConsoleOwnerGame;
