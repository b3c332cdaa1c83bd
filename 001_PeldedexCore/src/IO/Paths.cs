namespace Peldedex.Core.IO;
