/* Stand-in for libv4l2 and the USB camera behind it: one camera, /dev/video0, that always has a YU12 frame ready.
   The frame is four colour quadrants (top: red, green; bottom: blue, white). Built by SurphSLAMService.csproj. */
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <linux/videodev2.h>

#define MAXFD 1024

static struct v4l2_pix_format fmts[MAXFD];
static const unsigned char quad[4][3] = { {81, 90, 240}, {145, 54, 34}, {41, 240, 110}, {235, 128, 128} };
static const unsigned sizes[][2] = { {2592, 1944}, {1280, 960}, {640, 480} };

int v4l2_open(const char *file, int oflag, ...)
{
    if (strcmp(file, "/dev/video0") != 0) {
        errno = ENOENT;
        return -1;
    }
    int fd = open("/dev/null", O_RDWR);
    if (fd >= MAXFD) {
        close(fd);
        errno = EMFILE;
        return -1;
    }
    if (fd >= 0)
        memset(&fmts[fd], 0, sizeof fmts[fd]);
    return fd;
}

int v4l2_close(int fd)
{
    return close(fd);
}

static unsigned clamp_even(unsigned v, unsigned max)
{
    return v < 2 ? 2 : v > max ? max : v & ~1u;
}

int v4l2_ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (fd < 0 || fd >= MAXFD || fcntl(fd, F_GETFD) < 0) {
        errno = EBADF;
        return -1;
    }
    switch ((unsigned int)request) {
    case VIDIOC_QUERYCAP: {
        struct v4l2_capability *c = arg;
        memset(c, 0, sizeof *c);
        strcpy((char *)c->driver, "uvcvideo");
        strcpy((char *)c->card, "DMM camera stand-in");
        strcpy((char *)c->bus_info, "usb-1-1");
        c->capabilities = c->device_caps = V4L2_CAP_VIDEO_CAPTURE | V4L2_CAP_READWRITE;
        return 0;
    }
    case VIDIOC_S_FMT: {
        struct v4l2_format *f = arg;
        struct v4l2_pix_format *p = &f->fmt.pix;
        if (f->type != V4L2_BUF_TYPE_VIDEO_CAPTURE)
            break;
        p->width = clamp_even(p->width, sizes[0][0]);
        p->height = clamp_even(p->height, sizes[0][1]);
        p->pixelformat = V4L2_PIX_FMT_YUV420;
        p->field = V4L2_FIELD_NONE;
        p->bytesperline = p->width;
        p->sizeimage = p->width * p->height * 3 / 2;
        fmts[fd] = *p;
        return 0;
    }
    case VIDIOC_ENUM_FMT: {
        struct v4l2_fmtdesc *d = arg;
        if (d->type != V4L2_BUF_TYPE_VIDEO_CAPTURE || d->index > 1)
            break;
        d->flags = 0;
        d->pixelformat = d->index ? V4L2_PIX_FMT_YUYV : V4L2_PIX_FMT_YUV420;
        strcpy((char *)d->description, d->index ? "YUYV 4:2:2" : "Planar YUV 4:2:0");
        return 0;
    }
    case VIDIOC_ENUM_FRAMESIZES: {
        struct v4l2_frmsizeenum *s = arg;
        if (s->index > 2 || (s->pixel_format != V4L2_PIX_FMT_YUV420 && s->pixel_format != V4L2_PIX_FMT_YUYV))
            break;
        s->type = V4L2_FRMSIZE_TYPE_DISCRETE;
        s->discrete.width = sizes[s->index][0];
        s->discrete.height = sizes[s->index][1];
        return 0;
    }
    default:
        errno = ENOTTY;
        return -1;
    }
    errno = EINVAL;
    return -1;
}

ssize_t v4l2_read(int fd, void *buffer, size_t n)
{
    if (fd < 0 || fd >= MAXFD || fcntl(fd, F_GETFD) < 0) {
        errno = EBADF;
        return -1;
    }
    struct v4l2_pix_format *p = &fmts[fd];
    if (p->sizeimage == 0) {
        errno = EINVAL;
        return -1;
    }
    unsigned w = p->width, h = p->height;
    unsigned char *frame = malloc(p->sizeimage), *u = frame + w * h, *v = u + w * h / 4;
    for (unsigned y = 0; y < h; y++)
        for (unsigned x = 0; x < w; x++) {
            const unsigned char *q = quad[(y >= h / 2) * 2 + (x >= w / 2)];
            frame[y * w + x] = q[0];
            if (!(x & 1) && !(y & 1)) {
                u[(y / 2) * (w / 2) + x / 2] = q[1];
                v[(y / 2) * (w / 2) + x / 2] = q[2];
            }
        }
    size_t len = n < p->sizeimage ? n : p->sizeimage;
    memcpy(buffer, frame, len);
    free(frame);
    return (ssize_t)len;
}
