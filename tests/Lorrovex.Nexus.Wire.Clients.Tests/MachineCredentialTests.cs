/*
 * Runs NexusMachineCredential.Open and CertificatesInstalled against a new temporary directory for
 * each test instance, which Dispose deletes. WritePemFiles writes the text "pem" into ca.crt,
 * client.crt and client.key. The tests then vary connection.json to show which content gives blank
 * defaults, which keys match regardless of case, and which setups fail with NXS_CONFIG.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

/// <summary>Job 2: what NexusMachineCredential.Open accepts and refuses.</summary>
public sealed class MachineCredentialTests : IDisposable
{
    readonly string _directory = Directory.CreateTempSubdirectory("nexus-machine-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void Open_reads_an_empty_connection_as_blank_planes()
    {
        WritePemFiles();
        // An empty object leaves every field unset. Open reports that as empty strings and no
        // planes, not as an error.
        File.WriteAllText(Path.Combine(_directory, "connection.json"), "{}");

        var credential = ResultAssert.Ok(NexusMachineCredential.Open(_directory));

        Assert.Equal(Path.Combine(_directory, "ca.crt"), credential.Material.CaCertificatePath);
        Assert.Equal(string.Empty, credential.Connection.DocumentUri);
        Assert.Equal(string.Empty, credential.Connection.OperatorThumbprint);
        Assert.Empty(credential.Connection.Planes);
    }

    [Fact]
    public void Open_reads_the_connection_keys_case_insensitively()
    {
        WritePemFiles();
        File.WriteAllText(Path.Combine(_directory, "connection.json"),
            """{"documentUri":"nexus+document://h:1/db","THUMBPRINT":"ab12","planes":{"graph":"g"}}""");

        var connection = ResultAssert.Ok(NexusMachineCredential.Open(_directory)).Connection;

        // THUMBPRINT in upper case still fills OperatorThumbprint, and the planes object becomes a
        // lookup by plane name.
        Assert.Equal(("nexus+document://h:1/db", "ab12", "g"),
            (connection.DocumentUri, connection.OperatorThumbprint, connection.Planes["graph"]));
    }

    /// <summary>
    /// The cases are: no files at all; PEM files but no connection.json; an adminUrl whose value
    /// holds a bearer token; malformed JSON; and the JSON literal null.
    /// </summary>
    [Theory]
    [InlineData(false, null)]
    [InlineData(true, null)]
    [InlineData(true, "{\"adminUrl\":\"Bearer abc\"}")]
    [InlineData(true, "{not json")]
    [InlineData(true, "null")]
    public void Open_fails_with_NXS_CONFIG(bool pemFiles, string? connectionJson)
    {
        if (pemFiles)
        {
            WritePemFiles();
        }

        if (connectionJson is not null)
        {
            File.WriteAllText(Path.Combine(_directory, "connection.json"), connectionJson);
        }

        Assert.Equal("NXS_CONFIG", ResultAssert.FailCode(NexusMachineCredential.Open(_directory)));
    }

    [Fact]
    public void An_empty_key_is_not_an_installed_certificate()
    {
        WritePemFiles();
        // All three files exist but the key file is zero bytes long, so having the files is not
        // enough to count as installed.
        File.WriteAllText(Path.Combine(_directory, "client.key"), string.Empty);

        Assert.False(NexusMachineCredential.CertificatesInstalled(_directory));
    }

    void WritePemFiles()
    {
        foreach (var name in new[] { "ca.crt", "client.crt", "client.key" })
        {
            File.WriteAllText(Path.Combine(_directory, name), "pem");
        }
    }
}
