using System.Runtime.CompilerServices;
using SelectorImpresoras.Models;
using SelectorImpresoras.Services;
using Xunit;

namespace SelectorImpresoras.Tests;

/// <summary>
/// ConfigService reads the local application data folder once, in a static field; on Linux that
/// folder is $XDG_DATA_HOME. It is pointed at a new temporary folder before ConfigService is first
/// touched, so no test writes into a real user's folder.
/// </summary>
public class ConfigServiceTests
{
    private static string carpetaDatos = "";

    [ModuleInitializer]
    internal static void PrepararCarpeta()
    {
        carpetaDatos = Directory.CreateTempSubdirectory( "selector-impresoras-" ).FullName;
        Environment.SetEnvironmentVariable( "XDG_DATA_HOME", carpetaDatos );
        AppDomain.CurrentDomain.ProcessExit += ( sender, e ) => Directory.Delete( carpetaDatos, true );
    }

    private static string Carpeta => Path.Combine( carpetaDatos, "ValtaLio" );

    private static string Archivo => Path.Combine( Carpeta, "config.json" );

    [Fact]
    public void SinArchivo_DevuelveConfiguracionVacia()
    {
        if ( Directory.Exists( Carpeta ) )
            Directory.Delete( Carpeta, true );

        Assert.Empty( ConfigService.Load().Printers );
    }

    [Fact]
    public void GuardarYCargar_ConservaCadaCampo()
    {
        // Save creates the folder when it is missing.
        if ( Directory.Exists( Carpeta ) )
            Directory.Delete( Carpeta, true );

        var config = new AppConfig();
        config.Printers.Add( new PrinterPreference
        {
            SystemName = @"\\servidor\Oficina",
            DisplayName = "Oficina",
            Show = false,
            Image = "gris.png",
            Order = 2
        } );
        config.Printers.Add( new PrinterPreference
        {
            SystemName = "Recepción",
            DisplayName = "Mostrador",
            Show = true,
            Image = "beige.png",
            Order = 1
        } );

        ConfigService.Save( config );
        var cargada = ConfigService.Load();

        Assert.True( File.Exists( Archivo ) );
        Assert.Collection(
            cargada.Printers,
            p =>
            {
                Assert.Equal( @"\\servidor\Oficina", p.SystemName );
                Assert.Equal( "Oficina", p.DisplayName );
                Assert.False( p.Show );
                Assert.Equal( "gris.png", p.Image );
                Assert.Equal( 2, p.Order );
            },
            p =>
            {
                Assert.Equal( "Recepción", p.SystemName );
                Assert.Equal( "Mostrador", p.DisplayName );
                Assert.True( p.Show );
                Assert.Equal( "beige.png", p.Image );
                Assert.Equal( 1, p.Order );
            } );
    }

    /// <summary>
    /// Text that is not JSON throws inside Load; "null" deserializes to nothing. Both give defaults.
    /// </summary>
    [Theory]
    [InlineData( "{ esto no es json" )]
    [InlineData( "null" )]
    public void ArchivoIlegible_DevuelveConfiguracionVacia( string contenido )
    {
        Directory.CreateDirectory( Carpeta );
        File.WriteAllText( Archivo, contenido );

        Assert.Empty( ConfigService.Load().Printers );
    }
}
