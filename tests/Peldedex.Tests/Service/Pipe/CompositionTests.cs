/*
 * Builds the real service host with every runtime registration and with validation on build, so
 * any registration whose dependencies cannot be resolved fails the test. Paths are discovered and
 * created under the temporary content root first, because AddRuntimeServices receives them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Service.Hosting;

namespace Peldedex.Tests.Service.Pipe;

public sealed class CompositionTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-composition-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public void EveryServiceTheCompositionRegistersCanBeBuilt()
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = _home });
        PeldedexServiceHostComposition.AddRuntimeServices(builder.Services, paths, new OfficialEndpointOptions());
        // Validation resolves each registration's constructor chain, so a registration whose class
        // takes a type nothing registers fails the build of the host.
        builder.ConfigureContainer(new DefaultServiceProviderFactory(new ServiceProviderOptions { ValidateOnBuild = true }));

        using var host = builder.Build();

        // Hosted services start in registration order, so NamedPipeService being last means it is
        // started after every other hosted service.
        Assert.IsType<NamedPipeService>(host.Services.GetServices<IHostedService>().Last());
    }
}
