/*
 * These tests check that protocol proxies lay their fields out in PLC blocks and read them back.
 * Each test writes through a proxy inside App.Run and then reads the raw bytes from the virtual
 * PLC, or it writes raw bytes, waits with App.NextFrame for the block refresh, and then reads
 * typed values. The tests share App's devices: D1 and D3 in Siemens block 1 at offsets 0 and 40,
 * D2 in Mitsubishi block 1, and T1 to T3 in block 2. New devices use codes and block numbers of
 * their own, because devices are global.
 */
using WCS.Core;
using Xunit;

namespace WCS.Tests;

/// <summary>
/// A byte followed by a short: the short is aligned to byte 2, so the proxy spans bytes 0 to 3.
/// </summary>
public interface IPadded
{
    byte Small { get; set; }
    short Number { get; set; }
}

public class DataTests
{
    /// <summary>
    /// The proxies are fetched once per class, and each is the same instance that DataSystem hands
    /// to its Do.
    /// </summary>
    static readonly IData D1 = Device.Find("D1").Protocol<IData>(App.World);
    static readonly IData D2 = Device.Find("D2").Protocol<IData>(App.World);
    static readonly IData D3 = Device.Find("D3").Protocol<IData>(App.World);

    [Fact]
    public void ProxiesWriteTheirFieldsAtAlignedOffsets()
    {
        Assert.Same(D1, App.System<DataSystem>().Objects.Single(v => v.Entity.Code == "D1").Data);
        var dev = new Device("DV5");
        dev.AddProtocol<IStation>(new ProtocolInfo { DBInfo = new DBInfo { PLCInfo = App.Siemens, No = 3 } });
        dev.AddProtocol<IData>(new ProtocolInfo { DBInfo = new DBInfo { PLCInfo = App.Siemens, No = 4 } });
        // A view over two protocols exposes the second one as Data2, which is the same proxy
        // Protocol<IData> returns.
        var view = new Device<IStation, IData>(dev, App.World);
        Assert.Same(dev.Protocol<IData>(App.World), view.Data2);
        Assert.Equal("T1不包含协议:IData", Assert.Throws<Exception>(() => Device.Find("T1").Protocol<IData>(App.World)).Message);

        // Proxy writes run inside App.Run so that they happen in the world's frame.
        App.Run(() =>
        {
            D1.B0 = true;
            D1.B1 = true;
            D1.Small = 5;
            // Number takes bytes 2 and 3, high byte first on Siemens. Mode = 2 then fills bytes 4
            // and 5 as 0,2, and Caps = 1 fills bytes 6 and 7 as 1,0.
            D1.Number = 0x0102;
            D1.Mode = Mode.Manual;
            D1.Caps = Caps.Scan;
            D1.Big = 0x01020304;
            // Big is at bytes 8 to 11 as 1,2,3,4, and the array follows at bytes 12 to 17 as
            // 0,1,0,2,0,3.
            D1.Arr = new short[] { 1, 2, 3 };
            // Clearing B0 after setting it leaves only B1 in byte 0, which is 0b10.
            D1.B0 = false;
            D2.Number = 0x0102;
            return 0;
        });
        // bools share byte 0, the byte takes byte 1, the rest start on 16-bit boundaries; Siemens is
        // big-endian but a [Flags] enum keeps its byte order.
        Assert.Equal(new byte[] { 0b10, 5, 1, 2, 0, 2, 1, 0, 1, 2, 3, 4, 0, 1, 0, 2, 0, 3 }, App.Plc(App.Siemens).ReadBytes(1, 0, 18));
        // The Mitsubishi block is little-endian, so the same 0x0102 at byte 2 is stored as 2,1.
        Assert.Equal(new byte[] { 2, 1 }, App.Plc(App.Mitsubishi).ReadBytes(1, 2, 2));
        // a shorter string leaves none of the longer one behind
        Assert.Equal("AB", App.Run(() => { D2.Barcode = "ABCD"; D2.Barcode = "AB"; return D2.Barcode; }).TrimEnd('\0'));
    }

    [Fact]
    public void DataChangedRunsOnlyForTheProxysOwnBytes()
    {
        // One frame first, so that the writes of earlier tests are already counted before the
        // baseline is taken.
        App.NextFrame();
        int Changes(string code) => TestProxy.Changes.GetValueOrDefault(code);
        var (d1, d3) = (Changes("D1"), Changes("D3"));
        // Byte 42 is D3's Number (D3 starts at 40 and Number is at offset 2). Raising its low byte
        // changes D3 alone, although D1 sits in the same block.
        var number = App.Plc(App.Siemens).ReadBytes(1, 42, 2);
        App.Plc(App.Siemens).WriteBytes(1, 42, new byte[] { number[0], (byte)(number[1] + 1) });
        App.NextFrame();
        Assert.Equal((d1, d3 + 1), (Changes("D1"), Changes("D3")));

        // the short after the byte starts at byte 2, so the proxy's bytes end at byte 4
        var dev = new Device("DV6");
        dev.AddProtocol<IPadded>(new ProtocolInfo { DBInfo = new DBInfo { PLCInfo = App.Siemens, No = 5 } });
        // The proxy is asked for once so that it exists before the next frame refreshes block 5.
        dev.Protocol<IPadded>(App.World);
        App.NextFrame();
        var dv6 = Changes("DV6");
        // Byte 3 holds the padded short's low byte, which is inside the proxy's range, so it
        // counts as a change.
        App.Plc(App.Siemens).WriteBytes(5, 3, new byte[] { 1 });
        App.NextFrame();
        Assert.Equal(dv6 + 1, Changes("DV6"));
    }

    /// <summary>
    /// D3's bytes are traced from 40. 0b01 sets B0 only. Small is 7, Number is 9 and Mode is 1
    /// (Auto). Caps bytes 2,0 give Weigh. Big bytes 0,0,1,0 give 256, and the array is 4,5,6.
    /// </summary>
    [Fact]
    public void RefreshedBlocksReadTypedValues()
    {
        // D3 starts at byte 40 of the same block as D1
        App.Plc(App.Siemens).WriteBytes(1, 40, new byte[] { 0b01, 7, 0, 9, 0, 1, 2, 0, 0, 0, 1, 0, 0, 4, 0, 5, 0, 6 });
        // At 58 the string slot holds maximum length 6, actual length 2 and "OK". Pair follows at
        // 64 as 1 and 2, and the float bytes at 68 read back as 1.5.
        App.Plc(App.Siemens).WriteBytes(1, 58, new byte[] { 6, 2, (byte)'O', (byte)'K', 0, 0, 0, 1, 0, 2, 0x3F, 0xC0, 0, 0 });
        // The bytes 9,0 read little-endian as 9 for D2.Number.
        App.Plc(App.Mitsubishi).WriteBytes(1, 2, new byte[] { 9, 0 });
        App.NextFrame();

        var read = App.Run(() => (D3.B0, D3.B1, D3.Small, D3.Number, D3.Mode, D3.Caps, D3.Big, D3.Barcode, D3.Pair, D3.Weight, D2.Number));
        Assert.Equal((true, false, (byte)7, (short)9, Mode.Auto, Caps.Weigh, 256, "OK", new Pair { A = 1, B = 2 }, 1.5f, (short)9), read);
        Assert.Equal(new short[] { 4, 5, 6 }, App.Run(() => D3.Arr));
    }

    [Fact]
    public void SiemensStringReadsBackWithoutItsHeader()
    {
        // A Siemens string is read back as its characters only, without the two header bytes.
        Assert.Equal("AB12", App.Run(() => { D1.Barcode = "AB12"; return D1.Barcode; }));
        // maximum length, actual length, then the characters, in the slot at byte 18
        Assert.Equal(new byte[] { 6, 4, (byte)'A', (byte)'B', (byte)'1', (byte)'2' }, App.Plc(App.Siemens).ReadBytes(1, 18, 6));
    }

    [Fact]
    public void BadReadsAndWritesThrow()
    {
        // Reading at a position far past the block's data throws before the PLC is touched.
        Assert.StartsWith("读取数据的位置超出数据总长度", Assert.Throws<Exception>(() => App.DataDb.Ex(App.World).Read<int>(1000 * 8, 0, 0)).Message);
        // The dead block's refresh fails every frame, so reading from it throws the connection
        // message that carries its block number.
        Assert.Equal("9连接失败", Assert.Throws<Exception>(() => App.DeadDb.Read<short>(0, 0, 0)).Message);
        // Each bad write throws inside the frame: six characters plus the two-byte header overflow
        // the slot, four shorts exceed MaxLength(3), and a float property can't be written.
        var errors = App.Run(() => new[]
        {
            // six characters fill the six-byte slot only without the Siemens header
            Record.Exception(() => D1.Barcode = "ABCDEF").Message,
            Record.Exception(() => D1.Arr = new short[4]).Message,
            Record.Exception(() => D1.Weight = 1.5f).Message,
        });
        Assert.Equal(new[] { "字符串长度超出", "数组长度超出", "类型不支持" }, errors);
    }

    [Fact]
    public void ListFieldReadsToTheEndOfABlockNotStartingAtZero()
    {
        var (t1, t2, t3) = (Station("T1"), Station("T2"), Station("T3"));
        // The stations' block starts at byte 2; T1's list holds T2's and T3's task numbers.
        Assert.Equal(new short[] { 5, 6 }, App.Run(() => { t2.TaskNo = 5; t3.TaskNo = 6; return t1.Rest; }));
        static IStation Station(string code) => Device.Find(code).Protocol<IStation>(App.World);
    }

    [Fact]
    public void VirtualPlcKeepsEachBlockInRedis()
    {
        // The IP names the Redis keys; keys starting with "test-" are cleared by App's static
        // constructor.
        var plc = new VitrualRedisPLC(new PLCInfo { IP = "test-v" }, Settings.Redis);
        // A block that has never been written reads as zeros.
        Assert.Equal(new byte[2], plc.ReadBytes(8, 0, 2));
        plc.WriteBytes(7, 10, new byte[] { 1, 2, 3 });
        // Reading one byte on each side shows that the write touched only bytes 10 to 12.
        Assert.Equal(new byte[] { 0, 1, 2, 3, 0 }, plc.ReadBytes(7, 9, 5));
        using var redis = new FreeRedis.RedisClient(Settings.Redis);
        // Each block is one Redis string named after the IP and block number, 50000 bytes long.
        // This holds even for block 8, which was only read.
        Assert.Equal((50000, 50000), (redis.StrLen("test-v-7"), redis.StrLen("test-v-8")));
    }
}
