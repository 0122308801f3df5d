/*
 * Runs a bit-level context model over a byte stream frame by frame, then folds the model rows into
 * output rows. Encode starts the RangeDecoder on the Data bytes and decodes the first output row
 * bit by bit at the initial probability. It then builds one model row per frame and stride step
 * through the ModelRows delegate, which reads the row before and writes the next. After each frame
 * the per-context probabilities are reset from the error counts gathered in that frame.
 * ApplyForward then combines each model row with the previous output row through ForwardRows,
 * writing rows in order into the same output array.
 */
using System;
using System.IO;

namespace Codec
{
	internal class ContextCoder //Arithmetic
	{
        /// <summary>
        /// Shared by every call to Encode; Begin restarts it on each call's Data.
        /// </summary>
        private RangeDecoder decoder = new RangeDecoder();
        /// <summary>
        /// Copied from the parameters in Encode and used only to scale error counts into
        /// probabilities.
        /// </summary>
        private int stride = 1;

        public byte[] Encode(CodecParameters parameters)
        {
            if (parameters.Data == null) return null;
            // The probability and error tables are reallocated only when the context count
            // changes; otherwise both are reset in place, so no state from an earlier call carries
            // over.
            if (probabilities == null || probabilities.Length != parameters.ContextCount)
            {
                probabilities = new uint[parameters.ContextCount];
                for (int i = 0; i < probabilities.Length; i++)
                {
                    probabilities[i] = RangeCoderBase.InitialProb;
                }
                errorCounts = new int[parameters.ContextCount];
            }
            else
            {
                for (int i = 0; i < probabilities.Length; i++)
                {
                    probabilities[i] = RangeCoderBase.InitialProb;
                    errorCounts[i] = 0;
                }
            }
            stride = parameters.Stride;
            decoder.Begin(new BinaryReader(new MemoryStream(parameters.Data)));
            // Row r of the model buffer, where r = frame * Stride + step, starts at r *
            // InputWidth; the output array uses the same row numbering with OutputWidth bytes per
            // row. Example: with Stride 2 and InputWidth 3, frame 1 step 1 is row 3 and starts at
            // byte 9.
            modelBuffer = new byte[parameters.InputWidth * parameters.FrameCount * parameters.Stride];
            modelStream = new MemoryStream(modelBuffer);
            byte[] output = new byte[parameters.OutputWidth * parameters.FrameCount * parameters.Stride];
            BinaryWriter modelWriter = new BinaryWriter(modelStream);
            // A second stream over the same model buffer, so ModelRows can read an earlier row
            // while modelWriter fills a later one.
            MemoryStream previousStream = new MemoryStream(modelBuffer);
            BinaryReader previousReader = new BinaryReader(previousStream);

            for (int frame = 0; frame < parameters.FrameCount; frame++)
            {
                if (frame == 0)
                {
                    // Encode first one as is as reference for the rest.
                    for (int i = 0; i < parameters.OutputWidth; i++)
                    {
                        int value = 0;
                        // Bits are decoded least significant first, each at the fixed initial
                        // probability, since no per-context statistics exist yet.
                        for (int bit = 0; bit < 8; bit++)
                        {
                            if (decoder.DecodeBit(RangeCoderBase.InitialProb) != 0)
                            {
                                value |= (1 << bit);
                            }
                        }
                        output[i] = (byte)value;
                    }
                    // Frame 0's step-0 model row is all zeros, which gives later rows a defined
                    // predecessor.
                    byte zero = 0;
                    for (int i = 0; i < parameters.InputWidth; i++)
                    {
                        modelWriter.Write(zero);
                    }
                }
                else
                {
                    // The step-0 row of each later frame is built from the step-0 row of the frame
                    // before, not from that frame's last step.
                    previousStream.Position = (frame - 1) * parameters.Stride * parameters.InputWidth;
                    modelStream.Position = frame * parameters.Stride * parameters.InputWidth;
                    parameters.ModelRows(decoder, probabilities, errorCounts, previousReader, modelWriter, parameters.InputWidth);
                }
                // Steps inside a frame chain row to row, with step s reading row s-1 of the same
                // frame. With Stride 1 this loop does nothing.
                for (int step = 1; step < parameters.Stride; step++)
                {
                    previousStream.Position = ((frame * parameters.Stride) + (step - 1)) * parameters.InputWidth;
                    modelStream.Position = ((frame * parameters.Stride) + (step)) * parameters.InputWidth;
                    parameters.ModelRows(decoder, probabilities, errorCounts, previousReader, modelWriter, parameters.InputWidth);
                }
                // Each context's probability becomes 2^31 / Stride times its error count in this
                // frame, and ClampProbability then bounds it. Example: Stride 4 and 3 errors give
                // 1610612736 before clamping, and zero errors give 0 before clamping.
                for (int i = 0; i < probabilities.Length; i++)
                {
                    probabilities[i] = RangeCoderBase.ClampProbability((uint)(2147483648L / stride * errorCounts[i]));
                }
                // Cleared so the next frame's probabilities depend only on that frame's errors.
                Array.Clear(errorCounts, 0, errorCounts.Length);
            }
            ApplyForward(parameters, output);
            return output;
        }

        private uint[] probabilities;
        private int[] errorCounts;

        /// <summary>
        /// Carries the input bytes, the row geometry and the two per-row delegates that Encode and
        /// ApplyForward call.
        /// </summary>
        public class CodecParameters
        {
            public byte[] Data;
            public int FrameCount;
            public int Stride;
            public int OutputWidth;
            public int InputWidth;
            public int ContextCount;
            public ForwardProcessor ForwardRows;
            public ModelProcessor ModelRows;

            /// <summary>
            /// Uses one width for input and output, eight contexts per byte (one per bit), XOR to
            /// combine rows and EncodeBitRows to model them. Example: width 16 gives 128 contexts.
            /// </summary>
            public CodecParameters(byte[] data, int frameCount, int stride, int width)
            {
                Data = data;
                FrameCount = frameCount;
                Stride = stride;
                OutputWidth = width;
                InputWidth = width;
                ContextCount = width * 8;
                ForwardRows = PlaneCombiners.CombineXor;

                ModelRows = ProbabilityCoder.EncodeBitRows;
            }

            public CodecParameters(byte[] data, int frameCount, int stride, int outputWidth,
                int inputWidth, int contextCount, ForwardProcessor forwardRows, ModelProcessor modelRows)
            {
                Data = data;
                FrameCount = frameCount;
                Stride = stride;
                OutputWidth = outputWidth;
                InputWidth = inputWidth;
                ContextCount = contextCount;
                ForwardRows = forwardRows;
                ModelRows = modelRows;
            }
        }

        /// <summary>
        /// Combines a model row with the previous output row and writes count output bytes.
        /// </summary>
        public delegate void ForwardProcessor(BinaryReader model, BinaryReader previous,
            BinaryWriter output, int count);
        /// <summary>
        /// Models one row: reads count bytes of the previous row from input, writes the new row to
        /// output and adds to errors per context.
        /// </summary>
        public delegate void ModelProcessor(RangeDecoder decoder, uint[] probabilities, int[] errors, BinaryReader input,
            BinaryWriter output, int count);

        private byte[] modelBuffer;
        private MemoryStream modelStream;

        /// <summary>
        /// Runs after every model row exists. Previous rows are read and new rows written through
        /// two streams on the same output array, so row r must be finished before row r+1 reads it,
        /// and the loops keep that order. Frame 0's step-0 row is left as decoded.
        /// </summary>
        private void ApplyForward(CodecParameters parameters, byte[] output)
        {
            BinaryReader modelReader = new BinaryReader(modelStream);
            MemoryStream previousStream = new MemoryStream(output);
            BinaryReader previousReader = new BinaryReader(previousStream);
            MemoryStream outputStream = new MemoryStream(output);
            BinaryWriter outputWriter = new BinaryWriter(outputStream);

            for (int frame = 0; frame < parameters.FrameCount; frame++)
            {
                if (frame != 0)
                {
                    modelStream.Position = frame * parameters.Stride * parameters.InputWidth;
                    // As in Encode, a frame's step-0 row is combined with the previous frame's
                    // step-0 row.
                    previousStream.Position = (frame - 1) * parameters.Stride * parameters.OutputWidth;
                    outputStream.Position = frame * parameters.Stride * parameters.OutputWidth;

                    parameters.ForwardRows(modelReader, previousReader, outputWriter, parameters.OutputWidth);
                }
                for (int step = 1; step < parameters.Stride; step++)
                {
                    modelStream.Position = ((frame * parameters.Stride) + (step)) * parameters.InputWidth;
                    previousStream.Position = ((frame * parameters.Stride) + (step - 1)) * parameters.OutputWidth;
                    outputStream.Position = ((frame * parameters.Stride) + (step)) * parameters.OutputWidth;

                    parameters.ForwardRows(modelReader, previousReader, outputWriter, parameters.OutputWidth);
                }
            }
        }
    }
}
