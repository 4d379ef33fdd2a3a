/*
 * Stores and reads the CCTV camera settings for each weighbridge in the cameras table, scoped by
 * branch and weighbridge. RowsAsync is the one query both read paths share. ListAsync maps its
 * rows for display and reduces the stored password to a yes/no flag. GetConnectionsAsync takes
 * only active rows, builds stream URLs through CameraUrls and decrypts passwords with
 * SecretProtector. SaveAsync validates the input, then inside one unit of work checks the
 * weighbridge and the camera slot, settles the password, inserts or updates under a row_version
 * check, writes an audit entry and commits.
 */
namespace WeldaNor.Services.Weighing;

using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;
using WeldaNor.Services.Core;
using WeldaNor.Services.Infrastructure;
using WeldaNor.Services.Security;

/// <summary>
/// Setup of the CCTV cameras at each weighbridge. Up to 4 cameras per
/// weighbridge. The stream password is encrypted at
/// rest (<see cref="SecretProtector"/>) and never returned to the client in clear.
/// </summary>
public class CameraAdminService
{
    /// <summary>
    /// Factory for the connections the read paths open and for the unit of work SaveAsync begins.
    /// </summary>
    private readonly SqliteConnectionFactory db;
    private readonly AuditService audit;
    /// <summary>
    /// Supplies the UTC time stored as created_at_utc or modified_at_utc.
    /// </summary>
    private readonly IClock clock;

    /// <summary>
    /// Permission code SaveAsync checks on the session before it looks at any field.
    /// </summary>
    public const string SetupPermission = "CAMERA.SETUP";

    public CameraAdminService(SqliteConnectionFactory db, AuditService audit, IClock clock)
    {
        this.db = db;
        this.audit = audit;
        this.clock = clock;
    }

    /// <summary>
    /// The optional is_active filter is appended as fixed text, so the only bound values are
    /// branchId and weighbridgeId. Rows come back ordered by camera_no, so callers get cameras in
    /// slot order.
    /// </summary>
    private async Task<IReadOnlyList<Row>> RowsAsync(long branchId, long weighbridgeId, bool activeOnly)
    {
        await using var conn = await this.db.OpenAsync();
        var rows = await conn.QueryAsync<Row>(
            @"SELECT id, weighbridge_id, camera_no, name, brand, host, rtsp_port, http_port, channel,
                     use_sub_stream, username, password_protected, rtsp_url, snapshot_url, is_active, row_version
              FROM cameras WHERE branch_id = @branchId AND weighbridge_id = @weighbridgeId"
            + (activeOnly ? " AND is_active = 1" : "")
            + " ORDER BY camera_no",
            new { branchId, weighbridgeId });
        return rows.ToList();
    }

    /// <summary>
    /// Parameter names mirror the column names. SQLite integers arrive as long, so the 0/1 flags
    /// and the numbers are converted by the callers.
    /// </summary>
    private sealed record Row(
        long Id, long Weighbridge_Id, long Camera_No, string Name, string Brand, string? Host,
        long Rtsp_Port, long Http_Port, long Channel, long Use_Sub_Stream,
        string? Username, string? Password_Protected, string? Rtsp_Url, string? Snapshot_Url,
        long Is_Active, long Row_Version);

    /// <summary>Cameras for display — without the password, only whether one is set.</summary>
    public virtual async Task<IReadOnlyList<CameraInfo>> ListAsync(long branchId, long weighbridgeId)
    {
        // Inactive cameras are included here, unlike in GetConnectionsAsync.
        var rows = await this.RowsAsync(branchId, weighbridgeId, activeOnly: false);
        // Password is always null in the result. The last argument is true when password_protected
        // holds any non-empty value.
        return rows.Select(r => new CameraInfo(
            r.Id, r.Weighbridge_Id, (int)r.Camera_No, r.Name, r.Brand, r.Host,
            (int)r.Rtsp_Port, (int)r.Http_Port, (int)r.Channel, r.Use_Sub_Stream == 1L,
            r.Username, Password: null, r.Rtsp_Url, r.Snapshot_Url,
            r.Is_Active == 1L, r.Row_Version, !string.IsNullOrEmpty(r.Password_Protected))).ToList();
    }

    /// <summary>
    /// The connection details for every active camera at a weighbridge, with
    /// the password decrypted. Deliberately excluded from <see cref="ListAsync"/>.
    /// Cameras for which <see cref="CameraUrls.Build"/> gives no RTSP URL are skipped.
    /// </summary>
    public virtual async Task<IReadOnlyList<CameraConnection>> GetConnectionsAsync(long branchId, long weighbridgeId)
    {
        var rows = await this.RowsAsync(branchId, weighbridgeId, activeOnly: true);
        var result = new List<CameraConnection>();
        foreach (var r in rows)
        {
            // Build derives both URLs from brand, host, ports, channel and sub-stream choice, or
            // from the stored custom URLs.
            var (rtsp, snapshot) = CameraUrls.Build(
                r.Brand, r.Host, (int)r.Rtsp_Port, (int)r.Http_Port, (int)r.Channel,
                r.Use_Sub_Stream == 1L, r.Rtsp_Url, r.Snapshot_Url);
            // A camera with no RTSP URL is left out, so the result can hold fewer entries than
            // there are active cameras.
            if (rtsp is null)
            {
                continue;
            }

            // The decrypted password is put into the RTSP URL through WithCredentials and is also
            // returned separately, next to the username.
            var password = SecretProtector.TryUnprotect(r.Password_Protected);
            result.Add(new CameraConnection(
                (int)r.Camera_No,
                r.Name,
                CameraUrls.WithCredentials(rtsp, r.Username, password),
                snapshot,
                r.Username,
                password));
        }

        return result;
    }

    /// <summary>
    /// Insert or update a camera connection for a weighbridge. A null
    /// <see cref="CameraInfo.Password"/> keeps the existing password on edit.
    /// Requires <see cref="SetupPermission"/>. A camera number may be used
    /// only once per weighbridge.
    /// </summary>
    public virtual async Task<long> SaveAsync(SessionInfo s, CameraInfo c)
    {
        // Because this check runs first, a caller without the permission gets this error whatever
        // the input.
        if (!s.Has(SetupPermission))
        {
            throw new BusinessRuleException("You do not have permission for this action.");
        }

        if (c.CameraNo is < 1 or > 4)
        {
            throw new BusinessRuleException("Camera number must be 1 to 4.");
        }

        if (string.IsNullOrWhiteSpace(c.Name))
        {
            throw new BusinessRuleException("Camera name is required (e.g. Front, Back).");
        }

        // The brand must equal one of the codes in CameraUrls.Brands exactly, since the comparison
        // uses ==.
        if (CameraUrls.Brands.All(b => b.Code != c.Brand))
        {
            throw new BusinessRuleException("Select the camera brand.");
        }

        if (c.Brand == "CUSTOM")
        {
            if (string.IsNullOrWhiteSpace(c.RtspUrl) || !c.RtspUrl.Trim().StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessRuleException("Enter the RTSP URL (starting with rtsp://).");
            }

            if (!string.IsNullOrWhiteSpace(c.SnapshotUrl) && !c.SnapshotUrl.Trim().StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                throw new BusinessRuleException("Snapshot URL must start with http:// or https://.");
            }
        }
        else if (string.IsNullOrWhiteSpace(c.Host))
        {
            throw new BusinessRuleException("Enter the camera IP address.");
        }

        // Port ranges are checked for every brand, including CUSTOM.
        if (c.RtspPort is < 1 or > 65535 || c.HttpPort is < 1 or > 65535)
        {
            throw new BusinessRuleException("Ports must be between 1 and 65535.");
        }

        if (c.Channel is < 1 or > 64)
        {
            throw new BusinessRuleException("Channel must be between 1 and 64.");
        }

        // One timestamp serves whichever of the insert or update runs.
        var now = DbFormat.Utc(this.clock.UtcNow);

        // Every read and write below uses this unit of work's connection and transaction.
        await using var uow = await UnitOfWork.BeginAsync(this.db);
        var conn = uow.Connection;
        var tx = uow.Transaction;

        // The weighbridge must exist in the caller's branch. Only a missing row (null) is
        // rejected, not an inactive weighbridge.
        var wbActive = await conn.ExecuteScalarAsync<long?>(
            "SELECT is_active FROM weighbridges WHERE id = @WeighbridgeId AND branch_id = @b", new { c.WeighbridgeId, b = s.BranchId }, tx);
        if (wbActive is null)
        {
            throw new BusinessRuleException("Weighbridge not found.");
        }

        // A camera number may be held by only one camera at this weighbridge,
        // whether the camera is new or being edited.
        var slotTaken = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM cameras WHERE weighbridge_id = @WeighbridgeId AND camera_no = @CameraNo AND id <> @Id",
            c, tx);
        // The id <> @Id term leaves out the camera being edited, so saving a camera in its own
        // slot passes.
        if (slotTaken > 0)
        {
            throw new BusinessRuleException($"Camera {c.CameraNo} is already set up for this weighbridge.");
        }

        // A new camera (Id 0) has no stored password. On edit the current ciphertext is read, so
        // it can be written back.
        var existingPassword = c.Id == 0
            ? null
            : await conn.ExecuteScalarAsync<string?>("SELECT password_protected FROM cameras WHERE id = @Id", new { c.Id }, tx);
        // Three cases. Null keeps what is stored: an edit with stored ciphertext X writes X again.
        // An empty string clears the password to NULL. Any other value is encrypted.
        var newPasswordProtected = c.Password switch
        {
            null => existingPassword,      // keep existing on edit
            "" => null,                     // clear
            _ => SecretProtector.Protect(c.Password),
        };

        // Blank turns optional text that is only whitespace into NULL and trims the rest. Booleans
        // become 0/1 to match the integer columns.
        var p = new
        {
            b = s.BranchId,
            c.WeighbridgeId,
            c.CameraNo,
            name = c.Name.Trim(),
            c.Brand,
            host = Blank(c.Host),
            c.RtspPort,
            c.HttpPort,
            c.Channel,
            sub = c.UseSubStream ? 1 : 0,
            user = Blank(c.Username),
            pwd = newPasswordProtected,
            rtsp = Blank(c.RtspUrl),
            snap = Blank(c.SnapshotUrl),
            active = c.IsActive ? 1 : 0,
            by = s.UserId,
            now,
            c.Id,
            rv = c.RowVersion,
        };

        // For an edit the id stays c.Id. For an insert it is replaced by the value from RETURNING
        // id.
        long id = c.Id;
        if (c.Id == 0)
        {
            id = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO cameras (branch_id, weighbridge_id, camera_no, name, brand, host, rtsp_port, http_port, channel, use_sub_stream, username,
    password_protected, rtsp_url, snapshot_url, is_active, created_by, created_at_utc)
VALUES (@b, @WeighbridgeId, @CameraNo, @name, @Brand, @host, @RtspPort, @HttpPort, @Channel, @sub, @user, @pwd, @rtsp, @snap, @active, @by, @now)
RETURNING id",
                p, tx);
        }
        else
        {
            // The WHERE clause needs the row_version the client loaded, and the update raises it
            // by one. Example: the client loaded version 3 and another save made it 4, so no row
            // matches, affected is 0, and the error below is thrown.
            var affected = await conn.ExecuteAsync(
                @"UPDATE cameras SET camera_no = @CameraNo, name = @name, brand = @Brand, host = @host, rtsp_port = @RtspPort, http_port = @HttpPort,
    channel = @Channel, use_sub_stream = @sub, username = @user, password_protected = @pwd, rtsp_url = @rtsp, snapshot_url = @snap,
    is_active = @active, modified_by = @by, modified_at_utc = @now, row_version = row_version + 1
WHERE id = @Id AND branch_id = @b AND row_version = @rv",
                p, tx);
            if (affected == 0)
            {
                throw new BusinessRuleException("This camera was changed by someone else. Please reload and try again.");
            }
        }

        // The audit gets the incoming record with Password set to "(changed)" whenever one was
        // sent, an empty string included, and null otherwise. The plain password never reaches the
        // audit, which is written in the same unit of work before the commit.
        await this.audit.WriteAsync(uow, s.UserId, "cameras", id, c.Id == 0 ? "INSERT" : "UPDATE", null, c with { Password = c.Password == null ? null : "(changed)" });
        await uow.CommitAsync();
        return id;
    }

    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
