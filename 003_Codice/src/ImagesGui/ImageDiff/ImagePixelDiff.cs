/*
 * Builds a visual difference of two 32-bit pixel buffers into a third buffer sized to the larger
 * width and height. Callers first get that size from GetDiffImageSize, allocate the diff buffer,
 * then call PixelDiff with the three locked buffers and their strides. PixelDiff centres each
 * source inside the diff area. When the two centres differ, it first copies both images onto the
 * diff buffer, right over left. It then overwrites their shared rectangle pixel by pixel through
 * Diff and DiffPixel.
 */
using System;

namespace ImagesGui.ImageDiff
{
    public static class ImagePixelDiff
    {
        /// <summary>
        /// Each dimension is taken separately, so a 100x40 and a 60x80 image give a 100x80 diff
        /// buffer that can hold either one centred.
        /// </summary>
        public static void GetDiffImageSize(
            int leftWidth, int leftHeight,
            int rightWidth, int rightHeight,
            out int diffWidth, out int diffHeight)
        {
            diffWidth = Math.Max(leftWidth, rightWidth);
            diffHeight = Math.Max(leftHeight, rightHeight);
        }

        //Format32bppArgb requires 4 bytes per pixel and pixel format is BGRA 8:8:8:8 (32bpp)
        public static unsafe void PixelDiff(
            byte* pLeftBuffer,
            int leftWidth, int leftHeight, int leftStride,
            byte* pRightBuffer,
            int rightWidth, int rightHeight, int rightStride,
            byte* pDiffBuffer,
            int diffWidth, int diffHeight, int diffStride,
            int bytesPerPixel)
        {
            // Integer division rounds the centring down: with diffWidth 100 and leftWidth 61, the
            // left origin is 19, leaving 20 columns on the right.
            int leftRelativeOriginX = (diffWidth - leftWidth) / 2;
            int leftRelativeOriginY = (diffHeight - leftHeight) / 2;
            int rightRelativeOriginX = (diffWidth - rightWidth) / 2;
            int rightRelativeOriginY = (diffHeight - rightHeight) / 2;

            // Despite the names, these flags are true when the two origins differ on that axis,
            // not when they match.
            bool HOriginAlign = leftRelativeOriginX != rightRelativeOriginX;
            bool VOriginAlign = leftRelativeOriginY != rightRelativeOriginY;

            // The copies fill the parts of the diff buffer that only one image covers; the overlap
            // is overwritten later by Diff, so only the non-shared border keeps raw pixels.
            if (HOriginAlign || VOriginAlign)
            {
                //draw image on diff background when they're moved relatively to each other
                Copy(pLeftBuffer, leftStride, 0, 0,
                     pDiffBuffer, diffStride, leftRelativeOriginX, leftRelativeOriginY,
                     leftWidth, leftHeight,
                     bytesPerPixel);
                // The right image is copied second, so it wins wherever both images land outside
                // the diffed overlap.
                Copy(pRightBuffer, rightStride, 0, 0,
                     pDiffBuffer, diffStride, rightRelativeOriginX, rightRelativeOriginY,
                     rightWidth, rightHeight,
                     bytesPerPixel);
            }

            //diff area with real pixels present in both images
            int overlappingAreaX = Math.Max(leftRelativeOriginX, rightRelativeOriginX);
            int overlappingAreaY = Math.Max(leftRelativeOriginY, rightRelativeOriginY);
            // The overlap is the intersection of both centred rectangles: left 100 wide at origin
            // 0 and right 60 wide at origin 20 give X from 20 to 80, so 60 columns.
            int overlappingAreaEndX = Math.Min(leftRelativeOriginX + leftWidth, rightRelativeOriginX + rightWidth);
            int overlappingAreaEndY = Math.Min(leftRelativeOriginY + leftHeight, rightRelativeOriginY + rightHeight);

            if (overlappingAreaEndX <= overlappingAreaX || overlappingAreaEndY <= overlappingAreaY)
                //there's no overlap between images
                return;

            // Both values are positive here, because the early return above has already handled
            // any empty intersection.
            int diffWidthActual = overlappingAreaEndX - overlappingAreaX;
            int diffHeightActual = overlappingAreaEndY - overlappingAreaY;

            //offset calculation for buffer traversing
            int leftOriginXOffset = leftRelativeOriginX < rightRelativeOriginX ? rightRelativeOriginX : 0;
            // Because the diff size is the maximum of both sizes, the larger image on each axis
            // sits at origin 0. The smaller image's origin is then also where the overlap starts
            // inside the larger one. In the 100/60 example, left gets X offset 20 and right gets
            // 0.
            int leftOriginYOffset = leftRelativeOriginY < rightRelativeOriginY ? rightRelativeOriginY : 0;
            int rightOriginXOffset = rightRelativeOriginX < leftRelativeOriginX ? leftRelativeOriginX : 0;
            int rightOriginYOffset = rightRelativeOriginY < leftRelativeOriginY ? leftRelativeOriginY : 0;

            // Source offsets are in each image's own coordinates, while overlappingAreaX/Y place
            // the result in diff-buffer coordinates.
            Diff(pLeftBuffer, leftStride, leftOriginXOffset, leftOriginYOffset,
                pRightBuffer, rightStride, rightOriginXOffset, rightOriginYOffset,
                pDiffBuffer, diffStride, overlappingAreaX, overlappingAreaY,
                diffWidthActual, diffHeightActual,
                bytesPerPixel);
        }

        /// <summary>
        /// Copies a width-by-height block row by row from a source origin to a destination origin,
        /// stepping each pointer by its own stride so row padding is skipped.
        /// </summary>
        static unsafe void Copy(
            byte* pSrc, int srcStride, int srcOriginX, int srcOriginY,
            byte* pDst, int dstStride, int dstOriginX, int dstOriginY,
            int width, int height,
            int bytesPerPixel)
        {
            pSrc = GetPointerToOrigin(pSrc, srcOriginX, srcOriginY, srcStride, bytesPerPixel);
            pDst = GetPointerToOrigin(pDst, dstOriginX, dstOriginY, dstStride, bytesPerPixel);

            //pdst offset is used for memcopy to limit lenght when we move images relatively to each other
            int bytesToCopyPerRow = width * bytesPerPixel;
            // copyOffset is the number of bytes from the destination origin to the end of the
            // stride. Buffer.MemoryCopy throws if a row of bytesToCopyPerRow exceeds it.
            int copyOffset = (dstStride - dstOriginX * bytesPerPixel);

            for (int y = 0; y < height; y++)
            {
                // Only bytesToCopyPerRow bytes move per row; copyOffset serves just as the
                // destination size limit.
                Buffer.MemoryCopy(pSrc, pDst, copyOffset, bytesToCopyPerRow);
                pSrc = pSrc + srcStride;
                pDst = pDst + dstStride;
            }
        }

        /// <summary>
        /// Walks the same-sized rectangle in three buffers at once, calling DiffPixel for each
        /// pixel and writing the result at the matching destination position.
        /// </summary>
        static unsafe void Diff(
            byte* pSrcA, int srcAStride, int srcAOriginX, int srcAOriginY,
            byte* pSrcB, int srcBStride, int srcBOriginX, int srcBOriginY,
            byte* pDst, int dstStride, int dstOriginX, int dstOriginY,
            int width, int height,
            int bytesPerPixel)
        {
            pSrcA = GetPointerToOrigin(pSrcA, srcAOriginX, srcAOriginY, srcAStride, bytesPerPixel);
            // Bytes left in each row after the rectangle; adding them after a row moves the
            // pointer to the next row's start column.
            int offsetA = srcAStride - width * bytesPerPixel;
            pSrcB = GetPointerToOrigin(pSrcB, srcBOriginX, srcBOriginY, srcBStride, bytesPerPixel);
            int offsetB = srcBStride - width * bytesPerPixel;
            pDst = GetPointerToOrigin(pDst, dstOriginX, dstOriginY, dstStride, bytesPerPixel);
            int offsetC = dstStride - width * bytesPerPixel;

            for (int y = 0; y < height; ++y)
            {
                // x counts bytes, not pixels, so the loop runs width times.
                for (int x = 0; x < width * bytesPerPixel; x += bytesPerPixel)
                {
                    DiffPixel(pSrcA, pSrcB, pDst);

                    pSrcA += bytesPerPixel;
                    pSrcB += bytesPerPixel;
                    pDst += bytesPerPixel;
                }

                pSrcA += offsetA;
                pSrcB += offsetB;
                pDst += offsetC;
            }
        }

        /// <summary>
        /// Row-major addressing: for origin (3, 2), stride 400 and 4 bytes per pixel, the result is
        /// base + 800 + 12.
        /// </summary>
        static unsafe byte* GetPointerToOrigin(byte* pBuffer, int originX, int originY, int stride, int bytesPerPixel)
        {
            return pBuffer + (originY * stride) + (originX * bytesPerPixel);
        }

        //Each pixel is segmented into 4 8 bit channels by order: (blue B), (green G), (red R), (alpha A)
        static unsafe void DiffPixel(byte* left, byte* right, byte* diff)
        {
            // Where both inputs are invisible, the output is fully transparent instead of a
            // computed difference.
            if (AreBothPixelsFullyTransparent(left, right))
            {
                SetPixelTransparent(diff);
                return;
            }

            // Each call advances the three pointers by one byte, so channels 0, 1 and 2 use the
            // bitwise rule and channel 3 uses the alpha rule. This always touches four bytes,
            // whatever bytesPerPixel is.
            RGBDiff_8bit(left, right, diff);
            RGBDiff_8bit(++left, ++right, ++diff);
            RGBDiff_8bit(++left, ++right, ++diff);
            AlphaDiff_8bit(++left, ++right, ++diff);
        }

        static unsafe bool AreBothPixelsFullyTransparent(byte* left, byte* right)
        {
            // Index 3 is the alpha byte in the BGRA layout noted above.
            return left[3] == 0 && right[3] == 0;
        }

        static unsafe void SetPixelTransparent(byte* pixel)
        {
            pixel[0] = 0;
            pixel[1] = 0;
            pixel[2] = 0;
            pixel[3] = 0; //set alpha to 0
        }

        /// <summary>
        /// Alpha is kept between 128 and 255, so diffed pixels stay at least half opaque: 255
        /// against 0 gives 255 - 127 = 128, and equal alphas give 255.
        /// </summary>
        static unsafe void AlphaDiff_8bit(byte* left, byte* right, byte* diff)
        {
            *diff = (byte)(255 - (Math.Abs(*left - *right) / 2));
        }

        /// <summary>
        /// Equal bytes give 255, and each differing bit clears one bit: 200 against 201 XOR to 1,
        /// which inverts to 254.
        /// </summary>
        static unsafe void RGBDiff_8bit(byte* left, byte* right, byte* diff)
        {
            *diff = (byte)~(*left ^ *right);
        }
    }
}
