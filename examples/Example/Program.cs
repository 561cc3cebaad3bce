using System;
using RenveFen.Imaging;

// Draws a small picture, runs a few operations on it and saves the result as a PNG file.
var output = args.Length > 0 ? args[0] : "example-output.png";

var image = BitmapImage.Create(64, 48);
image.RectFill(0, 0, 64, 48, 0x203050);
image.RectFill(8, 8, 24, 16, 0xe0c020);
image.PlotLine(0, 47, 63, 0, 0xffffff);

var result = image.Rotate(15, Interpolation.Bilinear).Smooth().FindEdgesSobel();
result.SavePng(output);

Console.WriteLine($"{result.Width}x{result.Height}, {result.CountBlobs(PerformancePriority.Range)} blobs, written to {output}");
