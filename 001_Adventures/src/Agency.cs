/*
 * Base for per-empire components that an Empire creates, attaches to itself and drives through
 * each turn. A subclass supplies its Name, binds to the player controller of its empire's Player,
 * and may defer turn work by returning true from BeginTurn, EndTurn or FinishTurn, which makes
 * Empire run another pass. Saving writes an element with Name and Class attributes around the
 * subclass's own content, and the base reader skips its element.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


public abstract class Agency : IDisposable, IXmlSerializable
{
    #region Fields

    private Empire empire;
    private bool disposed;

    #endregion


    #region Properties

    public abstract string Name { get; }

    #endregion
    #region Construction and Destruction

    protected Agency()
    {
        // nothing
    }

    ~Agency()
    {
        this.Dispose(false);
    }

    #endregion


    #region Methods
    public Empire Empire
    {
        get { return this.empire; }
        set
        {
            if (value != this.empire)
            {
                this.empire = value;
            }
        }
    }

    public PlayerController PlayerController
    {
        get; private set;
    }

    protected bool Disposed
    { 
        get
        {
            return this.disposed;
        }
        private set
        {
            this.disposed = value;
        }
    }

    /// <summary>
    /// Requires Empire and its Player to be set. It caches the player's controller and returns
    /// false, with a warning, when the player has none.
    /// </summary>
    public virtual bool Bind()
    {
        Diagnostics.Assert(this.Empire != null);
        Diagnostics.Assert(this.Empire.Player != null);

        this.PlayerController = this.empire.Player.PlayerController;
        if (this.PlayerController != null)
        {
            return true;
        }

        #region Log

        Diagnostics.LogWarning("[Agency] Bind: there is no controller to register self to.");

        #endregion
        return false;
    }

    public void Dispose()
    {
        this.Dispose(true);
    }

    /// <summary>
    /// Acts only when the player's controller differs from the cached one. It unbinds, then binds
    /// again through Bind, and returns false when nothing changed or the new controller is null.
    /// </summary>
    public virtual bool Rebind()
    {
        Diagnostics.Assert(this.Empire != null);
        Diagnostics.Assert(this.Empire.Player != null);

        PlayerController rebindPlayerController = this.empire.Player.PlayerController;
        if (rebindPlayerController != this.PlayerController)
        {
            // Warning: this implementation does not work in case of multiple players mapped to the same empire.

            this.Unbind();
            this.PlayerController = this.empire.Player.PlayerController;
            if (this.PlayerController != null)
            {
                // this is a clean rebind, let's actually bind as if the agency was beeing created;
                return this.Bind();
            }
        }

        return false;
    }

    /// <summary>
    /// Returning true makes Empire run another pass with pass incremented; the base never defers.
    /// </summary>
    public virtual bool BeginTurn(int pass)
    {
        return false; // not deferred
    }

    public virtual bool EndTurn(int pass)
    {
        return false; // not deferred
    }

    public virtual bool FinishTurn(int pass)
    {
        return false; // not deferred
    }

    public virtual void PostBeginTurn()
    {
        // nothing by default
    }

    public XmlSchema GetSchema()
    {
        return (null);
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // Skip consumes the whole element and its children, so a subclass that does not override
        // reading still leaves the reader after its Agency element.
        reader.Skip();
    }

    public virtual void Update()
    {
        // nothing
    }

    public virtual void RefreshGameSpeedAndDifficulty()
    {
        // nothing
    }

    public virtual void Unbind()
    {
        Diagnostics.Assert(this.Empire != null);
        this.PlayerController = null;
    }

    public virtual void PostSerialization()
    {
        // nothing by default
    }

    /// <summary>
    /// Empire.ReadXml matches agencies on the Name attribute written here when loading.
    /// </summary>
    public virtual void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(writer != null);
        writer.WriteStartElement((string.IsNullOrEmpty(elementName)) ? "Agency" : elementName);
        writer.WriteAttributeString("Name", Name);
        writer.WriteAttributeString("Class", GetType().ToString());
        WriteXml(writer);
        writer.WriteEndElement();
    }

    public virtual void WriteXml(XmlWriter writer)
    {
        // nothing by default.
    }

    /// <summary>
    /// The disposed flag makes this run once. The finalizer path, with disposing false, still
    /// clears the Empire and controller references.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                // nothing.
            }

            this.Empire = null;
            this.PlayerController = null;
            this.disposed = true;
        }
    }

    /// <summary>
    /// Prefixes with this agency's Name, so a Name of "Science" and "Cost" give "Science.Cost".
    /// </summary>
    protected string Format(string name)
    {
        return Name + "." + name;
    }

    /// <summary>
    /// Joins the two parts with a dot, so "Defense" and "Fleet" give "Defense.Fleet".
    /// </summary>
    protected string Format(string departmentName, string name)
    {
        return departmentName + "." + name;
    }

    #endregion
}
