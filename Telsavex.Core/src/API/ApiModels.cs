/*
 * Defines the JSON shapes exchanged with the server, which the API clients read through
 * Newtonsoft.Json. The generic ListResponse and ObjectResponse put a status flag around either a
 * list with pagination or a single object. Their Empty factories give callers a fallback when a
 * request yields nothing. The other classes are payloads: services, notices with their attachments
 * and neighbouring notices, remote access info, result codes and version data. FormattedFileSize
 * and FormattedDate are display helpers marked JsonIgnore, so serialization skips them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace Telsavex.Core.API
{
    public class ApiModels
    {
        /// <summary>
        /// Envelope for paged lists. Both collections start non-null, so a reply that omits "data"
        /// or "pagination" still leaves an empty list and a zeroed Pagination to work with.
        /// </summary>
        public sealed class ListResponse<T>
        {
            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("data")]
            public List<T> Data { get; set; } = new();

            [JsonProperty("pagination")]
            public Pagination Pagination { get; set; } = new();

            /// <summary>
            /// Builds a fallback with an empty list and zero totals. Status defaults to false, so
            /// the fallback reads as a failed reply unless the caller passes true.
            /// </summary>
            public static ListResponse<T> Empty(bool status = false)
            {
                return new ListResponse<T>
                {
                    Status = status,
                    Data = new List<T>(),
                    Pagination = new Pagination
                    {
                        TotalElements = 0,
                        TotalPages = 0
                    }
                };
            }
        }

        /// <summary>
        /// Envelope for a single object. Data is nullable because a failed reply may carry none,
        /// and the callers in ConnectClient test Status and Data together before using it.
        /// </summary>
        public sealed class ObjectResponse<T>
        {
            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("data")]
            public T? Data { get; set; }

            /// <summary>
            /// default gives null for reference payloads such as AccessInfo or Data, and the zero
            /// value for value types.
            /// </summary>
            public static ObjectResponse<T> Empty(bool status = false)
            {
                return new ObjectResponse<T>
                {
                    Status = status,
                    Data = default
                };
            }
        }

        public sealed class ErrorResponse
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// Dates such as EndDate and RegDate stay raw strings, so any parsing or formatting is left
        /// to whoever displays them.
        /// </summary>
        public sealed class Service
        {
            [JsonProperty("no")]
            public int No { get; set; }

            [JsonProperty("subId")]
            public string? SubId { get; set; }

            [JsonProperty("srvType")]
            public string? SrvType { get; set; }

            [JsonProperty("pubIp")]
            public string? PubIp { get; set; }

            [JsonProperty("endDate")]
            public string? EndDate { get; set; }

            [JsonProperty("payType")]
            public string? PayType { get; set; }

            [JsonProperty("connectType")]
            public string? ConnectType { get; set; }

            [JsonProperty("serviceEndedYn")]
            public string? ServiceEndedYn { get; set; }

            [JsonProperty("regDate")]
            public string? RegDate { get; set; }

            [JsonProperty("hasUnpaidOrder")]
            public bool HasUnpaidOrder { get; set; }
        }

        /// <summary>
        /// 공지사항 목록 아이템
        /// </summary>
        public class Notice
        {
            /// <summary>
            /// Classes without JsonProperty attributes, like this one, still bind to camelCase
            /// keys, because Newtonsoft.Json matches property names case-insensitively when
            /// deserializing.
            /// </summary>
            public int No { get; set; }
            public string? Title { get; set; }
            public string? RegAdmId { get; set; }
            public int Views { get; set; }
            public string? RegDate { get; set; }
            public string? Content { get; set; }
        }

        /// <summary>
        /// 원격 접속 서버 정보 모델
        /// </summary>
        public class AccessInfo
        {
            [JsonProperty("sip")]
            public string? Sip { get; set; }       // 서버 IP
            [JsonProperty("pip")]
            public string? Pip { get; set; }       // 사용자 공인 IP
            [JsonProperty("aid")]
            public string? Aid { get; set; }       // 접속 ID
            [JsonProperty("apw")]
            public string? Apw { get; set; }       // 접속 비밀번호
            [JsonProperty("cert")]
            public string? Cert { get; set; }       // ovpn (OPENVPN) 경우 .ovpn 파일 내용
        }

        /// <summary>
        /// 공지사항 상세 정보를 위한 루트 모델
        /// </summary>
        public class NoticeDetailRoot
        {
            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("data")]
            public NoticeDetail? Data { get; set; }
        }

        /// <summary>
        /// 공지사항 상세 정보 데이터 모델
        /// </summary>
        public class NoticeDetail
        {
            [JsonProperty("no")]
            public int? No { get; set; }

            [JsonProperty("title")]
            public string? Title { get; set; }

            [JsonProperty("regAdmId")]
            public string? RegAdmId { get; set; }

            [JsonProperty("regDate")]
            public string? RegDate { get; set; }

            [JsonProperty("content")]
            public string? Content { get; set; }

            [JsonProperty("views")]
            public int Views { get; set; }

            [JsonProperty("fileInfos")]
            public List<NoticeFileInfo> FileInfos { get; set; }

            /// <summary>
            /// The JSON key is "preNotiData" while the property says Prev. The attribute carries
            /// the mapping, so the property can be renamed without breaking binding, but the key
            /// string must stay as the server sends it.
            /// </summary>
            [JsonProperty("preNotiData")]
            public NoticeNavigationInfo? PrevNoticeData { get; set; }

            [JsonProperty("nextNotiData")]
            public NoticeNavigationInfo? NextNoticeData { get; set; }

            public NoticeDetail()
            {
                // 빈 컬렉션으로 초기화하여 null 체크 불필요하게 함
                FileInfos = new List<NoticeFileInfo>();
            }
        }

        /// <summary>
        /// 첨부 파일 정보 모델
        /// </summary>
        public class NoticeFileInfo
        {
            [JsonProperty("fileName")]
            public string? FileName { get; set; }

            [JsonProperty("fileSize")]
            public int FileSize { get; set; }

            [JsonProperty("url")]
            public string? Url { get; set; }

            /// <summary>
            /// 파일 크기를 읽기 쉬운 형식으로 변환 (KB, MB)
            /// </summary>
            [JsonIgnore]
            public string FormattedFileSize
            {
                // Each branch divides by the unit of the first threshold the size stays under. For
                // example, 512 gives "512 B", 1536 gives "1.5 KB" (1536 / 1024) and 5242880 gives
                // "5.0 MB". The decimal separator follows the current culture.
                get
                {
                    // 바이트를 읽기 쉬운 형식으로 변환
                    if (FileSize < 1024)
                        return $"{FileSize} B";
                    // A negative size already passed the first test, so it prints as bytes.
                    if (FileSize < 1024 * 1024)
                        return $"{FileSize / 1024.0:F1} KB";
                    // 1024 * 1024 * 1024 is 1073741824, which fits in an int, so this product does
                    // not overflow. Because FileSize is an int, the GB branch only covers values
                    // up to int.MaxValue, about 2.0 GB.
                    if (FileSize < 1024 * 1024 * 1024)
                        return $"{FileSize / (1024.0 * 1024.0):F1} MB";
                    return $"{FileSize / (1024.0 * 1024.0 * 1024.0):F1} GB";
                }
            }
        }

        /// <summary>
        /// 이전/다음 공지사항 정보 모델
        /// </summary>
        public class NoticeNavigationInfo
        {
            [JsonProperty("title")]
            public string? Title { get; set; }

            [JsonProperty("regDate")]
            public string? RegDate { get; set; }

            [JsonProperty("views")]
            public long Views { get; set; }

            /// <summary>
            /// 등록일을 읽기 쉬운 형식으로 변환
            /// </summary>
            [JsonIgnore]
            public string FormattedDate
            {
                get
                {
                    // TryParse uses the current culture. A null or unparsable RegDate fails it,
                    // and the method then returns the raw text, or an empty string for null,
                    // instead of throwing.
                    if (DateTime.TryParse(RegDate, out var date))
                        return date.ToString("yyyy.MM.dd");
                    return RegDate ?? string.Empty;
                }
            }
        }

        public class Sort
        {
            public bool Empty { get; set; }
            public bool Unsorted { get; set; }
            public bool Sorted { get; set; }
        }

        /// <summary>
        /// Binds "totalElements" and "totalPages" without attributes. ListResponse.Empty sets both
        /// to zero.
        /// </summary>
        public class Pagination
        {
            public int TotalElements { get; set; }
            public int TotalPages { get; set; }
        }

        public class NoticeRoot
{
            public bool Status { get; set; }
            public List<Notice> Data { get; set; } = new List<Notice>();
            /// <summary>
            /// This Pagination has no initializer, unlike the one in ListResponse, so it stays null
            /// when the key is absent.
            /// </summary>
            public Pagination Pagination { get; set; }
        }

        public class ResponseBody
        {
            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("data")]
            public Data? Data { get; set; }
        }

        public class Data
        {
            /// <summary>
            /// Code arrives as a string. ConnectClient parses it with int.Parse into
            /// TerminateResCode, so a non-numeric code throws at that point.
            /// </summary>
            [JsonProperty("code")]
            public string? Code { get; set; }

            [JsonProperty("message")]
            public string? Message { get; set; }
        }

        public class IpCheckData
        {
            [JsonProperty("status")]
            public bool Status { get; set; }

            /// <summary>
            /// Here Data is a plain string rather than an object, unlike the other envelopes.
            /// </summary>
            [JsonProperty("data")]
            public string? Data { get; set; }
        }

        public class ResponseData
        {
            /// <summary>
            /// Envelope for the version check. Without attributes it binds "status" and "data"
            /// case-insensitively.
            /// </summary>
            public bool Status { get; set; }
            public VersionData? Data { get; set; }
        }

        public class VersionData
        {
            /// <summary>
            /// UpdateClient accepts the result only when Platform equals "window" exactly.
            /// </summary>
            [JsonProperty("platform")]
            public string? Platform { get; set; }

            [JsonProperty("fileName")]
            public string? FileName { get; set; }

            [JsonProperty("version")]
            public string? Version { get; set; }

            [JsonProperty("filePath")]
            public string? FilePath { get; set; }
        }
    }
}
