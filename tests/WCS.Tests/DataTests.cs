using WCS.Core;
using Xunit;

namespace WCS.Tests;

public class DataTests
{
    static readonly IData D1 = Device.Find("D1").Protocol<IData>(App.World);

    [Fact]
    public void SiemensStringReadsBackWithoutItsHeader()
    {
        Assert.Equal("AB12", App.Run(() => { D1.Barcode = "AB12"; return D1.Barcode; }));
        // maximum length, actual length, then the characters, in the slot at byte 18
        Assert.Equal(new byte[] { 6, 4, (byte)'A', (byte)'B', (byte)'1', (byte)'2' }, App.Plc(App.Siemens).ReadBytes(1, 18, 6));
    }
}
