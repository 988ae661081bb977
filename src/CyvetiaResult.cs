/*
 * Result types of CyvetiaOcr: a page holds lines, a line holds words, and each word has a box in
 * the coordinates of the image that was read.
 */

public class CyvetiaRect {
    public double X, Y, Width, Height;
}

public class CyvetiaWord {
    public string Text;
    public float Confidence;
    public CyvetiaRect BoundingRect;
}

public class CyvetiaLine {
    public string Text;
    public float Confidence;
    public CyvetiaWord[] Words;
}

public class CyvetiaResult {
    public CyvetiaLine[] Lines = new CyvetiaLine[0];
    public int Passes;
    public long ElapsedMs;
}
