/*
 * Checks that the built Service and Web assemblies pass
 * PeldedexCompanionTrust.TryCreateExpectedIdentity. Each is copied into a temp folder marked with
 * .peldedex-root and described by a process snapshot built from its version resources.
 */
using System.Diagnostics;
using Peldedex.Desktop;

namespace Peldedex.Tests.Desktop;

public class CompanionTrustTests
{
    [Fact]
    public void The_built_Service_and_Web_pass_the_Desktops_companion_trust()
    {
        var root = Directory.CreateTempSubdirectory("peldedex-trust-").FullName;
        File.WriteAllText(Path.Combine(root, ".peldedex-root"), "");
        foreach (var (kind, name) in new[] { (PeldedexCompanionKind.Service, "Peldedex.Service"), (PeldedexCompanionKind.Web, "Peldedex.Web") })
        {
            var file = Path.Combine(root, name + ".dll");
            // The copy comes from the test output folder, so both assemblies must be built
            // alongside the tests.
            File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), file);
            var info = FileVersionInfo.GetVersionInfo(file);
            // Off Windows, FileVersionInfo names an exe assembly "<name>.exe"; the version resource Windows reads names the built "<name>.dll".
            var original = OperatingSystem.IsWindows() ? info.OriginalFilename : Path.GetFileName(file);
            // The product, description, company, original file name and version come from the
            // copied file's version info, while the process id, name and start time are fixed
            // values.
            var snapshot = new PeldedexCompanionProcessSnapshot(1, name, DateTime.UnixEpoch, file, info.ProductName, info.FileDescription, info.CompanyName, original, info.ProductVersion);
            // The name is passed as the assertion message so a failure shows which companion was
            // refused.
            Assert.True(PeldedexCompanionTrust.TryCreateExpectedIdentity(snapshot, kind, file, root, out _), name);
        }
    }
}
