/*
 * Checks the scalar functions: JSON and XML conversion in both directions, with null for malformed
 * input, and free disk space outside SQL Server.
 */
using Xunit;

public class ScalarFunctionTests
{
    [Fact]
    public void JsonXml_And_XmlJson_ConvertBothWays_AndGiveNullOnBadInput()
    {
        Assert.Equal("<root><a>1</a><b>x</b></root>", JsonXmlConverter.JsonXml("{\"root\":{\"a\":1,\"b\":\"x\"}}"));
        // The XML carries no types, so the number 1 comes back as the JSON string "1".
        Assert.Equal("{\"root\":{\"a\":\"1\",\"b\":\"x\"}}", JsonXmlConverter.XmlJson("<root><a>1</a><b>x</b></root>"));
        Assert.Null(JsonXmlConverter.JsonXml("{bad"));
        Assert.Null(JsonXmlConverter.XmlJson("<bad>"));
    }

    [Fact]
    public void GetFreeSpace_OutsideSqlServer_HasNoWindowsIdentity()
    {
        // Without a SQL Server caller's Windows identity, the function returns -1.
        Assert.Equal(-1, DiskSpaceInfo.GetFreeSpace("C"));
    }
}
