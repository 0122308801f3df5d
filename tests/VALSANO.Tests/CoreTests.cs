using System;
using System.Collections.Generic;
using VALSANO.Reactor;
using Xunit;

namespace VALSANO.Tests
{
    public class CoreTests
    {
        [Fact]
        public void JsonParsesAndPrintsNestedObject()
        {
            ksJSON json = ksJSON.Parse("{\"room\":{\"name\":\"lobby\",\"ports\":[8000,8001]},\"open\":true}");
            Assert.Equal("lobby", (string)json["room"]["name"]);
            Assert.Equal(8001, (int)json["room"]["ports"][1]);
            ksJSON again = ksJSON.Parse(json.Print());
            Assert.Equal(json.Print(), again.Print());
        }

        [Fact]
        public void BitStreamReadsBackWhatWasWritten()
        {
            List<byte> buffer = new List<byte>();
            ksBitOStream output = new ksBitOStream(buffer);
            output.WriteBits(5, 3);
            output.WriteEncodedValue(-70000);
            output.WriteEncodedValue("hi");
            output.WriteBits64(0x123456789AUL, 40);

            ksBitIStream input = new ksBitIStream(buffer);
            Assert.Equal(5u, input.ReadBits(3));
            Assert.Equal(-70000, input.ReadEncodedInt());
            Assert.Equal("hi", input.ReadEncodedString());
            Assert.Equal(0x123456789AUL, input.ReadBits64(40));

            // An array or string length past the data is refused before anything is allocated.
            foreach (ksMultiType.Types type in new[] { ksMultiType.Types.INT_ARRAY, ksMultiType.Types.STRING })
            {
                List<byte> bad = new List<byte>();
                output = new ksBitOStream(bad);
                output.WriteBits((uint)type, 4);
                if (type == ksMultiType.Types.STRING)
                    output.WriteEncodedValue(1u << 24);
                else
                    output.WriteEncodedValue(1 << 24);
                long allocated = GC.GetAllocatedBytesForCurrentThread();
                Assert.Throws<ArgumentOutOfRangeException>(() => new ksBitIStream(bad.ToArray()).ReadMultiType());
                Assert.True(GC.GetAllocatedBytesForCurrentThread() - allocated < 1 << 20);
            }
        }

        [Fact]
        public void LinkedListStaysWholeWhenEditedDuringAWalk()
        {
            ksLinkedList<string> list = new ksLinkedList<string>(new[] { "a", "b", "c" });
            foreach (string value in list)
            {
                if (value == "b")
                {
                    list.InsertPrevious("x");
                    list.RemoveCurrent();
                }
                else if (value == "c")
                    list.RemoveCurrent();
            }
            Assert.Equal(new[] { "a", "x" }, list);

            list = new ksLinkedList<string>(new[] { "a", "b" });
            foreach (string value in list)
            {
                if (value == "a")
                {
                    list.Insert(0, "x");
                    list.RemoveCurrent();
                }
            }
            Assert.Equal(1, list.IndexOf("b"));
        }

        [Fact]
        public void AtomicListRemovesOnlyWhatIsInRange()
        {
            ksAtomicList<int> list = new ksAtomicList<int>();
            list.RemoveRange(0, 1);
            list.Add(1);
            list.Add(2);
            list.RemoveRange(5, 1);
            Assert.Equal(new[] { 1, 2 }, list.ToArray());
        }

        [Fact]
        public void EulerAnglesReadBackWithThePitchStraightDown()
        {
            ksVector3 euler = ksQuaternion.FromEuler(new ksVector3(-90, 30, 0)).ToEuler();
            Assert.Equal(-90f, euler.X, 3);
            Assert.Equal(30f, euler.Y, 3);
        }
    }
}
