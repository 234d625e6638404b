using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TaskbarDock.ShellUtils
{
    /// <summary>
    /// Writes and reads shortcut files (.lnk, MS-SHLLINK) directly, with the link's
    /// System.AppUserModel.ID kept in its PropertyStoreDataBlock (MS-PROPSTORE).
    /// </summary>
    public static class ShellLinks
    {
        private const int HeaderSize = 0x4C;
        private static readonly Guid LinkCLSID = new Guid("00021401-0000-0000-C000-000000000046");

        private const uint HasLinkTargetIDList = 0x1;
        private const uint HasLinkInfo = 0x2;
        private const uint HasName = 0x4;
        private const uint HasRelativePath = 0x8;
        private const uint HasWorkingDir = 0x10;
        private const uint HasArguments = 0x20;
        private const uint HasIconLocation = 0x40;
        private const uint IsUnicode = 0x80;

        private const uint PropertyStoreSignature = 0xA0000009;
        private const uint StorageVersion = 0x53505331;
        private static readonly Guid ModelIDFormat = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");
        private const uint ModelIDPropertyID = 5;
        private const ushort VT_LPWSTR = 0x1F;

        /// <summary>
        /// Writes a new link to TargetPath; empty strings are left out, and a non-empty ModelID is
        /// stored as the link's System.AppUserModel.ID.
        /// </summary>
        public static void CreateLinkBasic(string LinkPath, string TargetPath, string WorkingDirectory, string Arguments, string IconLocation, string ModelID)
        {
            string[] Strings = { WorkingDirectory, Arguments, IconLocation };
            uint[] StringFlags = { HasWorkingDir, HasArguments, HasIconLocation };
            uint Flags = HasLinkInfo | IsUnicode;
            for (int i = 0; i < Strings.Length; i++)
            {
                if (Strings[i] != "")
                    Flags |= StringFlags[i];
            }

            MemoryStream Link = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Link);
            Writer.Write(HeaderSize);
            Writer.Write(LinkCLSID.ToByteArray());
            Writer.Write(Flags);
            Writer.Write(new byte[4 + 3 * 8 + 4 + 4]);   //FileAttributes, times, FileSize, IconIndex
            Writer.Write(1);                             //ShowCommand: normal
            Writer.Write(new byte[2 + 10]);              //HotKey, reserved

            //LinkInfo with the target as its local base path, on a fixed drive with no label
            byte[] BasePath = Encoding.Default.GetBytes(TargetPath + "\0");
            MemoryStream Info = new MemoryStream();
            BinaryWriter InfoWriter = new BinaryWriter(Info);
            foreach (int Field in new int[] { 0, 0x1C, 1, 0x1C, 0x1C + 0x11, 0, 0x1C + 0x11 + BasePath.Length, 0x11, 3, 0, 0x10 })
                InfoWriter.Write(Field);
            InfoWriter.Write((byte)0);
            InfoWriter.Write(BasePath);
            InfoWriter.Write((byte)0);
            Writer.Write(WithSize(Info));

            foreach (string Text in Strings)
            {
                if (Text == "")
                    continue;
                Writer.Write((ushort)Text.Length);
                Writer.Write(Encoding.Unicode.GetBytes(Text));
            }
            Writer.Write(0);   //Terminal block
            File.WriteAllBytes(LinkPath, Link.ToArray());

            if (ModelID != "")
                SetLinkModelID(LinkPath, ModelID);
        }

        /// <summary>
        /// Replaces (or adds) the link's System.AppUserModel.ID; every other part of the file,
        /// other properties included, stays as it was.
        /// </summary>
        public static void SetLinkModelID(string LinkPath, string ModelID)
        {
            byte[] Data = File.ReadAllBytes(LinkPath);
            int ExtraDataStart = ExtraDataOffset(Data);
            MemoryStream Link = new MemoryStream();
            Link.Write(Data, 0, ExtraDataStart);

            bool Written = false;
            foreach (int Block in SizedEntries(Data, ExtraDataStart, Data.Length))
            {
                if (BitConverter.ToUInt32(Data, Block + 4) == PropertyStoreSignature)
                {
                    WritePropertyStore(Link, Data, Block, ModelID);
                    Written = true;
                }
                else
                    Link.Write(Data, Block, BitConverter.ToInt32(Data, Block));
            }
            if (!Written)
                WritePropertyStore(Link, null, 0, ModelID);

            Link.Write(new byte[4], 0, 4);   //Terminal block
            File.WriteAllBytes(LinkPath, Link.ToArray());
        }

        /// <summary>
        /// For a link copied from elsewhere: sets its model ID as SetLinkModelID does.
        /// </summary>
        public static void ResaveLinkWithModelID(string LinkPath, string ModelID)
        {
            SetLinkModelID(LinkPath, ModelID);
        }

        /// <summary>
        /// The link's System.AppUserModel.ID; "" when it has none or cannot be read.
        /// </summary>
        public static string GetLinkModelID(string LinkPath)
        {
            try
            {
                byte[] Data = File.ReadAllBytes(LinkPath);
                foreach (int Block in SizedEntries(Data, ExtraDataOffset(Data), Data.Length))
                {
                    if (BitConverter.ToUInt32(Data, Block + 4) != PropertyStoreSignature)
                        continue;

                    foreach (int Storage in SizedEntries(Data, Block + 8, Block + BitConverter.ToInt32(Data, Block)))
                    {
                        if (!IsModelIDStorage(Data, Storage))
                            continue;

                        foreach (int Value in SizedEntries(Data, Storage + 24, Storage + BitConverter.ToInt32(Data, Storage)))
                        {
                            if (BitConverter.ToUInt32(Data, Value + 4) == ModelIDPropertyID && BitConverter.ToUInt16(Data, Value + 9) == VT_LPWSTR)
                                return Encoding.Unicode.GetString(Data, Value + 17, (BitConverter.ToInt32(Data, Value + 13) - 1) * 2);
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Where the ExtraData blocks start: after the header, IDList, LinkInfo and StringData that
        /// the link's flags say it holds.
        /// </summary>
        private static int ExtraDataOffset(byte[] Data)
        {
            if (Data.Length < HeaderSize || BitConverter.ToInt32(Data, 0) != HeaderSize)
                throw new InvalidDataException("Not a shell link");

            uint Flags = BitConverter.ToUInt32(Data, 20);
            int Offset = HeaderSize;
            if ((Flags & HasLinkTargetIDList) != 0)
                Offset += 2 + BitConverter.ToUInt16(Data, Offset);
            if ((Flags & HasLinkInfo) != 0)
                Offset += BitConverter.ToInt32(Data, Offset);
            foreach (uint Flag in new uint[] { HasName, HasRelativePath, HasWorkingDir, HasArguments, HasIconLocation })
            {
                if ((Flags & Flag) != 0)
                    Offset += 2 + BitConverter.ToUInt16(Data, Offset) * ((Flags & IsUnicode) != 0 ? 2 : 1);
            }
            return Offset;
        }

        /// <summary>
        /// Offsets of a list of entries that each begin with their own u32 size, from Start until a
        /// size below 4 (the list's terminator) or End.
        /// </summary>
        private static List<int> SizedEntries(byte[] Data, int Start, int End)
        {
            List<int> Offsets = new List<int>();
            for (int Offset = Start; Offset + 4 <= End && BitConverter.ToInt32(Data, Offset) >= 4; Offset += BitConverter.ToInt32(Data, Offset))
                Offsets.Add(Offset);
            return Offsets;
        }

        private static bool IsModelIDStorage(byte[] Data, int Storage)
        {
            byte[] FormatID = new byte[16];
            Array.Copy(Data, Storage + 8, FormatID, 0, 16);
            return BitConverter.ToUInt32(Data, Storage + 4) == StorageVersion && new Guid(FormatID) == ModelIDFormat;
        }

        /// <summary>
        /// Writes a PropertyStoreDataBlock: the storages of the old block at Block (none when Data is
        /// null) as they were, with the model ID set in the System.AppUserModel storage, which is
        /// added when missing.
        /// </summary>
        private static void WritePropertyStore(Stream Link, byte[] Data, int Block, string ModelID)
        {
            MemoryStream Store = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Store);
            Writer.Write(0);
            Writer.Write(PropertyStoreSignature);

            bool Written = false;
            List<int> Storages = (Data == null) ? new List<int>() : SizedEntries(Data, Block + 8, Block + BitConverter.ToInt32(Data, Block));
            foreach (int Storage in Storages)
            {
                if (IsModelIDStorage(Data, Storage))
                {
                    WriteModelIDStorage(Writer, Data, Storage, ModelID);
                    Written = true;
                }
                else
                    Writer.Write(Data, Storage, BitConverter.ToInt32(Data, Storage));
            }
            if (!Written)
                WriteModelIDStorage(Writer, null, 0, ModelID);
            Writer.Write(0);   //End of the storages

            byte[] Result = WithSize(Store);
            Link.Write(Result, 0, Result.Length);
        }

        /// <summary>
        /// Writes the System.AppUserModel storage: the values of the old one at Storage (none when
        /// Data is null) but its model ID, then the new model ID.
        /// </summary>
        private static void WriteModelIDStorage(BinaryWriter Writer, byte[] Data, int Storage, string ModelID)
        {
            MemoryStream Values = new MemoryStream();
            BinaryWriter ValuesWriter = new BinaryWriter(Values);
            ValuesWriter.Write(0);
            ValuesWriter.Write(StorageVersion);
            ValuesWriter.Write(ModelIDFormat.ToByteArray());

            List<int> OldValues = (Data == null) ? new List<int>() : SizedEntries(Data, Storage + 24, Storage + BitConverter.ToInt32(Data, Storage));
            foreach (int Value in OldValues)
            {
                if (BitConverter.ToUInt32(Data, Value + 4) != ModelIDPropertyID)
                    ValuesWriter.Write(Data, Value, BitConverter.ToInt32(Data, Value));
            }

            byte[] Text = Encoding.Unicode.GetBytes(ModelID + "\0");
            int PaddedLength = (Text.Length + 3) / 4 * 4;
            ValuesWriter.Write(4 + 4 + 1 + 2 + 2 + 4 + PaddedLength);   //ValueSize
            ValuesWriter.Write(ModelIDPropertyID);
            ValuesWriter.Write((byte)0);
            ValuesWriter.Write(VT_LPWSTR);
            ValuesWriter.Write((ushort)0);
            ValuesWriter.Write(ModelID.Length + 1);
            ValuesWriter.Write(Text);
            ValuesWriter.Write(new byte[PaddedLength - Text.Length]);
            ValuesWriter.Write(0);   //End of the values

            Writer.Write(WithSize(Values));
        }

        /// <summary>
        /// The stream's bytes, with its length written over its first four.
        /// </summary>
        private static byte[] WithSize(MemoryStream Stream)
        {
            byte[] Result = Stream.ToArray();
            BitConverter.GetBytes(Result.Length).CopyTo(Result, 0);
            return Result;
        }
    }
}
