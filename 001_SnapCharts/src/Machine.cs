/*
 * Reads the running device's hardware and graphics capabilities from Unity's SystemInfo into
 * public fields when constructed, and turns such a snapshot into an XML string and back with
 * XmlSerializer. Because the serializer builds each object through the same constructor, a
 * deserialized snapshot starts out holding the current device's values before the XML overwrites
 * them.
 */
using UnityEngine;
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

/// <summary>
/// Every field is public because XmlSerializer writes and reads only public members, each as an
/// element of the same name.
/// </summary>
public class Machine
{
    public string deviceModel;
    public string deviceName;
    public DeviceType deviceType;
    public string deviceUniqueIdentifier;
    public int graphicsDeviceID;
    public string graphicsDeviceName;
    public string graphicsDeviceVendor;
    public int graphicsDeviceVendorID;
    public string graphicsDeviceVersion;
    public int graphicsMemorySize;
    public int graphicsShaderLevel;
    public NPOTSupport npotSupport;
    public string operatingSystem;
    public int processorCount;
    public string processorType;
    public int supportedRenderTargetCount;
    public bool supports3DTextures;
    public bool supportsAccelerometer;
    public bool supportsComputeShaders;
    public bool supportsGyroscope;
    public bool supportsImageEffects;
    public bool supportsInstancing;
    public bool supportsLocationService;
    public bool supportsRenderTextures;
    public bool supportsRenderToCubemap;
    public bool supportsShadows;
    public bool supportsSparseTextures;
    public int supportsStencil;
    public bool supportsVibration;
    public int systemMemorySize;


    /// <summary>
    /// XmlSerializer also calls this parameterless constructor during Deserialize, so every field
    /// is first filled from the local device and then replaced by whatever the XML holds.
    /// </summary>
    public Machine()
    {
        deviceModel = SystemInfo.deviceModel;
        deviceName = SystemInfo.deviceName;
        deviceType = SystemInfo.deviceType;
        deviceUniqueIdentifier = SystemInfo.deviceUniqueIdentifier;
        graphicsDeviceID = SystemInfo.graphicsDeviceID;
        graphicsDeviceName = SystemInfo.graphicsDeviceName;
        graphicsDeviceVendor = SystemInfo.graphicsDeviceVendor;
        graphicsDeviceVendorID = SystemInfo.graphicsDeviceVendorID;
        graphicsDeviceVersion = SystemInfo.graphicsDeviceVersion;
        graphicsMemorySize = SystemInfo.graphicsMemorySize;
        graphicsShaderLevel = SystemInfo.graphicsShaderLevel;
        npotSupport = SystemInfo.npotSupport;
        operatingSystem = SystemInfo.operatingSystem;
        processorCount = SystemInfo.processorCount;
        processorType = SystemInfo.processorType;
        supportedRenderTargetCount = SystemInfo.supportedRenderTargetCount;
        supports3DTextures = SystemInfo.supports3DTextures;
        supportsAccelerometer = SystemInfo.supportsAccelerometer;
        supportsComputeShaders = SystemInfo.supportsComputeShaders;
        supportsGyroscope = SystemInfo.supportsGyroscope;
        supportsImageEffects = SystemInfo.supportsImageEffects;
        supportsInstancing = SystemInfo.supportsInstancing;
        supportsLocationService = SystemInfo.supportsLocationService;
        supportsRenderTextures = true;
        supportsRenderToCubemap = SystemInfo.supportsRenderToCubemap;
        supportsShadows = SystemInfo.supportsShadows;
        supportsSparseTextures = SystemInfo.supportsSparseTextures;
        supportsStencil = 1;
        supportsVibration = SystemInfo.supportsVibration;
        systemMemorySize = SystemInfo.systemMemorySize;


    }

    /// <summary>
    /// A new serializer is built per call; since StringWriter reports UTF-16, the XML declaration
    /// in the result names utf-16 as its encoding.
    /// </summary>
    public string Serialize()
    {
        XmlSerializer serializer = new XmlSerializer(typeof(Machine));
        StringWriter writer = new StringWriter();
        serializer.Serialize(writer, this);

        return writer.ToString();
    }

    /// <summary>
    /// Fields absent from the XML keep the local device's values rather than defaults; malformed
    /// XML makes the serializer throw InvalidOperationException.
    /// </summary>
    public static Machine Deserialize(String s)
    {
        XmlSerializer serializer = new XmlSerializer(typeof(Machine));
        StringReader reader = new StringReader(s);
        // Prohibit makes the reader throw on any DOCTYPE, and the null resolver stops it from
        // fetching any external resource while parsing.
        XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return serializer.Deserialize(xmlReader) as Machine;
    }
}
