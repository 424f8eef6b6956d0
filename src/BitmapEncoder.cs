using System;
using System.IO;

class BitmapEncoder
{
	//
	//Structure of a bitmap file:
	//
	//The structure consists of the BITMAPFILEHEADER, BITMAPINFOHEADER, optional color palette, and the bitmap data. For more information about these structures, see the topics BITMAPFILEHEADER, BITMAPINFOHEADER, BITMAPV4HEADER, and BITMAPV5HEADER.
	//
	//typedef struct tagBITMAPFILEHEADER {
	//  WORD  bfType;
	//  DWORD bfSize;
	//  WORD  bfReserved1;
	//  WORD  bfReserved2;
	//  DWORD bfOffBits;
	//} BITMAPFILEHEADER, *PBITMAPFILEHEADER;
	//typedef struct tagBITMAPINFOHEADER {
	//  DWORD biSize;
	//  LONG  biWidth;
	//  LONG  biHeight;
	//  WORD  biPlanes;
	//  WORD  biBitCount;
	//  DWORD biCompression;
	//  DWORD biSizeImage;
	//  LONG  biXPelsPerMeter;
	//  LONG  biYPelsPerMeter;
	//  DWORD biClrUsed;
	//  DWORD biClrImportant;
	//} BITMAPINFOHEADER, *PBITMAPINFOHEADER;
	//
	public static void WriteBitmap(Stream stream, int width, int height, byte[] imageData)
	{
		// Disposing the writer also closes the stream that was passed in.
		using (BinaryWriter bw = new BinaryWriter(stream))
		{
			// define the bitmap file header
			bw.Write((UInt16)0x4D42);					// bfType;
			// This is a 14-byte file header plus a 40-byte info header, then 4 bytes per pixel.
			// For example, 2×2 gives 54 + 16 = 70.
			bw.Write((UInt32)(14 +40+ width * height*4));	// bfSize;
			bw.Write((UInt16)0);							// bfReserved1;
			bw.Write((UInt16)0);							// bfReserved2;
			bw.Write((UInt32)14+40);						// bfOffBits;
			
            // define the bitmap information header
			bw.Write((UInt32)40);						// biSize; //0x28
			bw.Write((Int32)width);						// biWidth;
			// A positive height marks a bottom-up image.
			bw.Write((Int32)height);						// biHeight;
			bw.Write((UInt16)1);							// biPlanes;
			bw.Write((UInt16)32);						// biBitCount;
			bw.Write((UInt32)0);							// biCompression;
			bw.Write((UInt32)(width*height*4));			// biSizeImage;
			bw.Write((Int32)0);							// biXPelsPerMeter;
			bw.Write((Int32)0);							// biYPelsPerMeter;
			bw.Write((UInt32)0);							// biClrUsed;
			bw.Write((UInt32)0);							// biClrImportant;
			
			// switch the image data from RGB to BGR
			for (int imageIdx = 0; imageIdx < imageData.Length; imageIdx += 3)
			{
				// The input holds 3 bytes per pixel in RGB order. Each pixel is written as B, G, R
				// plus an opaque alpha byte. The array must hold width*height*3 bytes for the
				// header sizes to match.
				bw.Write(imageData[imageIdx + 2]);
				bw.Write(imageData[imageIdx+ 1]);
				bw.Write(imageData[imageIdx ]);
				bw.Write((byte)255);
			}
		}
	}
}
